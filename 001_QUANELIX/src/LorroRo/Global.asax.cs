using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using QUANELIX.SharedRes.Certificates;

namespace QUANELIX.LorroRo
{
    public class WebApiApplication : HttpApplication
    {
        /// <summary>
        /// Request header in which the DMZ proxy forwards the client certificate, as IIS ARR names it.
        /// </summary>
        public const string ClientCertHeader = "X-ARR-ClientCert";

        private static readonly IValidateCertificates certificateValidator = new BasicCertificateValidator();

        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config => config.MapHttpAttributeRoutes());
        }

        /// <summary>
        /// Sets the user from the client certificate, which the authorize attributes then check.
        /// </summary>
        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            IPrincipal principal = GetCertificatePrincipal(new HttpRequestWrapper(Request), certificateValidator);
            if (principal != null)
            {
                Context.User = principal;
                Thread.CurrentPrincipal = principal;
            }
        }

        /// <summary>
        /// The principal of the request's client certificate, or of the one that the proxy forwards;
        /// null when there is none or it is not valid.
        /// </summary>
        public static IPrincipal GetCertificatePrincipal(HttpRequestBase request, IValidateCertificates validator)
        {
            X509Certificate2 certificate = null;
            string forwarded = request.Headers[ClientCertHeader];
            if (request.ClientCertificate != null && request.ClientCertificate.IsPresent)
            {
                certificate = new X509Certificate2(request.ClientCertificate.Certificate);
            }
            else if (!string.IsNullOrEmpty(forwarded))
            {
                certificate = new X509Certificate2(Encoding.ASCII.GetBytes(Uri.UnescapeDataString(forwarded)));
            }
            return certificate == null ? null : validator.GetPrincipal(certificate);
        }
    }
}
