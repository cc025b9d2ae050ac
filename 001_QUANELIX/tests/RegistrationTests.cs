using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QUANELIX.LorroRo.Tools;
using QUANELIX.SharedRes.Classes;
using Xunit;

namespace QUANELIX.Tests
{
    /// <summary>
    /// Registration step 1 and the certificate job against the started LorroRo and FENTELIO stand-in.
    /// Step 1 removes this server's FENTELIO client certificate, so each test that runs it puts a new
    /// one back as a finished registration would.
    /// </summary>
    [Collection("host")]
    public class RegistrationTests
    {
        static string Step(int step, string email)
        {
            // The email and step are spliced into the JSON as they are; the LDAP and external URLs
            // point at the started directory and server.
            return "{\"email\":\"" + email + "\",\"ldapUrl\":\"ldap://127.0.0.1:3389\",\"step\":" + step + ",\"extUrl\":\"https://localhost:8443/LorroRo\"}";
        }

        static bool KeyContainerExists(string domain)
        {
            try
            {
                // UseExistingKey makes the constructor throw CryptographicException instead of
                // creating a container, so an absent container gives false.
                using (new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "DalroToMobilePrintClientCert" + domain, Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey })) { }
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        static string LastValidationLink(string email)
        {
            // Last picks the newest link for the email, so links left by earlier step 1 calls
            // don't count; it throws if the log has none.
            string line = File.ReadAllLines(Path.Combine(Host.Run, "logs/fentelio.log")).Last(l => l.Contains("validation link for CN=" + email));
            return line.Substring(line.IndexOf("https://"), line.IndexOf(" (refuse") - line.IndexOf("https://"));
        }

        [Fact]
        public void Step1SendsTheValidationLinkForEachEmail()
        {
            try
            {
                var first = Host.Post("TPMPSRegistration", Step(1, "admin@dalroto.example"));
                Assert.Equal(200, first.Item1);
                Assert.Contains("{\"Result\":1,", first.Item2);
                Assert.Contains("{\"Result\":1,", Host.Post("TPMPSRegistration", Step(1, "admin@second.example")).Item2);
                Assert.StartsWith("https://api.vendor.example/fentelio/v1/validate?link=", LastValidationLink("admin@second.example"));
                Assert.True(KeyContainerExists("second.example"));
            }
            finally
            {
                Host.Stub("server-cert.sh");
            }
        }

        [Fact]
        public void Step1ErrorPaths()
        {
            try
            {
                // A body without an email gives 400, and step 3 gives 501.
                Assert.Equal(400, Host.Post("TPMPSRegistration", "{\"step\":1}").Item1);
                Assert.Equal(501, Host.Post("TPMPSRegistration", Step(3, "admin@dalroto.example")).Item1);

                // the domain's holder refuses the link: the service answers ErrDomainInUseAccessDenied
                Assert.Contains("{\"Result\":1,", Host.Post("TPMPSRegistration", Step(1, "admin@refused.example")).Item2);
                Assert.Equal(0, Host.Exec("curl", "-s '" + LastValidationLink("admin@refused.example") + "&refuse=true'").Item1);
                Assert.Contains("{\"Result\":5,", Host.Post("TPMPSRegistration", Step(1, "admin@refused.example")).Item2);
                Assert.False(KeyContainerExists("refused.example"));

                // the service cannot be reached
                Host.Exec("/bin/sh", "-c \"kill $(cat " + Host.Run + "/fentelio.pid)\"");
                Assert.Equal(500, Host.Post("TPMPSRegistration", Step(1, "admin@unreachable.example")).Item1);
                Assert.False(KeyContainerExists("unreachable.example"));
            }
            finally
            {
                Host.Stub("fentelio.sh");
                Host.Stub("server-cert.sh");
            }
        }

        [Fact]
        public void CertificateJobRefusesAnUnknownToken()
        {
            var refused = Host.Curl("certificate?eMail=alice@dalroto.example&token=wrong-token");
            Assert.Equal(401, refused.Item1);
            Assert.Contains("The token could not be validated", refused.Item2);
        }

        [Fact]
        public void ReadsTheCertificateThatAnHttpsServerPresents()
        {
            // A port where nothing answers gives null rather than an exception.
            Assert.Equal("CN=localhost", IISUtil.GetSSLServerCertificate("https://localhost:8443/LorroRo").Subject);
            Assert.Null(IISUtil.GetSSLServerCertificate("https://localhost:1/LorroRo"));
        }

        class ServiceClient : FENTELIOCertWebClient
        {
            /// <summary>
            /// Exposes the protected GetWebRequest so the test can inspect the request the client
            /// builds.
            /// </summary>
            public HttpWebRequest Request(string url) { return (HttpWebRequest)GetWebRequest(new Uri(url)); }
        }

        [Fact]
        public void UserSyncClientAttachesThisServersCertificateOnce()
        {
            // Assert.Single fails unless exactly one client certificate is attached, and that
            // certificate must carry its private key.
            var attached = (X509Certificate2)Assert.Single(new ServiceClient().Request("https://api.vendor.example/fentelio/v1/usersSync").ClientCertificates);
            Assert.True(attached.HasPrivateKey);
        }

        [Fact]
        public void UserSyncNeedsLdapAndServerUrls()
        {
            foreach (string key in new[] { "LDAPUrl", "LorroRoUrl" })
            {
                string value = key == "LDAPUrl" ? "ldap://127.0.0.1:3389" : "https://localhost:8443/LorroRo";
                Host.Setting(key, "");
                // Host.Setting waits for the restart, and the finally block restores the working
                // value before the next key is blanked.
                try { Assert.Equal(500, Host.Curl("FENTELIOSyncUsers").Item1); }
                finally { Host.Setting(key, value); }
            }
        }
    }
}
