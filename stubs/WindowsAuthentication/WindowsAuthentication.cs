// Stand-in for IIS Windows authentication: every request is authenticated as the account that the
// server runs as, with type "Negotiate". It also gives Newtonsoft.Json the {"RawData":"<base64 DER>"}
// form of X509Certificate2 that .NET Framework writes and Mono cannot.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: PreApplicationStartMethod(typeof(WindowsAuthentication.Startup), "Start")]

namespace WindowsAuthentication
{
    public static class Startup
    {
        public static void Start()
        {
            HttpApplication.RegisterModule(typeof(NegotiateModule));
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { Converters = { new X509Certificate2Converter() } };
        }
    }

    public class NegotiateModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            // No 401 challenge is sent and no client credentials are read, unlike IIS Windows
            // authentication, which challenges unauthenticated requests.
            application.AuthenticateRequest += (sender, e) =>
            {
                WindowsPrincipal principal = new WindowsPrincipal(new WindowsIdentity(WindowsIdentity.GetCurrent().Token, "Negotiate", WindowsAccountType.Normal, true));
                application.Context.User = principal;
                Thread.CurrentPrincipal = principal;
            };
        }

        public void Dispose()
        {
        }
    }

    public class X509Certificate2Converter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(X509Certificate).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("RawData");
            writer.WriteValue(((X509Certificate)value).GetRawCertData());
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            return new X509Certificate2(Convert.FromBase64String((string)JObject.Load(reader)["RawData"]));
        }
    }
}
