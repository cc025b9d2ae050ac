/*
 * Tests the certificate authentication path end to end in process: GetCertificatePrincipal with a
 * proxy-forwarded certificate, BasicCertificateValidator's issuer, root and usage checks, the two
 * authorize attributes, the Windows identity check of the registration controller, and
 * CertificateGenerator. The static constructor trusts the test roots in the current user's store
 * before any test runs. Tests that need different configuration or a web context run in separate
 * application domains so their settings do not leak into the others. Both generator tests create
 * and then delete named key containers in the machine key store.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Http.Controllers;
using CertLib;
using QUANELIX.LorroRo;
using QUANELIX.LorroRo.Controllers;
using QUANELIX.SharedRes.Certificates;
using Xunit;

namespace QUANELIX.Tests
{
    /// <summary>
    /// The authenticate step and the rules it rests on, in process, with the certificates of data/
    /// (App.config names data/ca.crt, "CN=QUANELIX Test Instance CA", as the instance CA).
    /// </summary>
    public class CertificateTests
    {
        /// <summary>
        /// Chain validation looks for the roots in the Root store, so both test CAs are installed
        /// before the first test.
        /// </summary>
        static CertificateTests()
        {
            X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(Load("ca"));
            root.Add(Load("other"));
            root.Close();
        }

        /// <summary>
        /// Certificates come from data/ next to the test assembly.
        /// </summary>
        static X509Certificate2 Load(string name)
        {
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name + ".crt"));
        }

        class Request : HttpRequestBase
        {
            private readonly NameValueCollection headers = new NameValueCollection();
            public Request(X509Certificate2 forwarded)
            {
                // Builds PEM text and URL-escapes it, the reverse of GetCertificatePrincipal,
                // which unescapes the header and passes its ASCII bytes to X509Certificate2.
                if (forwarded != null) headers[WebApiApplication.ClientCertHeader] = Uri.EscapeDataString("-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(forwarded.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            }
            public override NameValueCollection Headers { get { return headers; } }
            public override HttpClientCertificate ClientCertificate { get { return null; } }
        }

        [Fact]
        public void AuthenticateStepTakesTheForwardedDeviceCertificate()
        {
            BasicCertificateValidator validator = new BasicCertificateValidator();
            // No header gives no principal, and a certificate the validator rejects gives none
            // either.
            Assert.Null(WebApiApplication.GetCertificatePrincipal(new Request(null), validator));
            Assert.Null(WebApiApplication.GetCertificatePrincipal(new Request(Load("otherdevice")), validator));
            IPrincipal user = WebApiApplication.GetCertificatePrincipal(new Request(Load("device")), validator);
            Assert.Equal("CertSSLTPMPSUser", user.Identity.AuthenticationType);
            Assert.Equal("CN=alice@dalroto.example", user.Identity.Name);
        }

        /// <summary>
        /// Derives from MarshalByRefObject so the caller gets a proxy and IsValid runs in the other
        /// domain, under that domain's configuration.
        /// </summary>
        public class Probe : MarshalByRefObject
        {
            public bool IsValid(string file) { return new BasicCertificateValidator().IsValid(new X509Certificate2(file)); }
        }

        /// <summary>IsValid in an application domain whose configuration names another root hash.</summary>
        static bool IsValidWithRootHash(string name, string hash)
        {
            // Copies the running configuration with the configured root hash replaced by the given
            // one.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("D6334CC515D32DDF5899FE69106C9ECFD9935449", hash));
            // Same base directory, so the test assembly and data/ resolve as in the current
            // domain.
            AppDomain domain = AppDomain.CreateDomain("roothash", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            // Unloading the domain and deleting the temporary file run whether IsValid returns or
            // throws.
            try { return ((Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName)).IsValid(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name + ".crt")); }
            finally { AppDomain.Unload(domain); File.Delete(config); }
        }

        [Fact]
        public void ValidatorChecksIssuerRootAndUsage()
        {
            BasicCertificateValidator validator = new BasicCertificateValidator();
            // The second check passes the same device certificate that is accepted below, so its
            // failure can only come from the root hash.
            Assert.False(validator.IsValid(Load("otherdevice")));
            Assert.False(IsValidWithRootHash("device", "0000000000000000000000000000000000000000"));
            Assert.True(validator.IsValid(Load("device")));
            // A certificate can be valid yet map to no principal, so GetPrincipal does more than
            // repeat IsValid.
            Assert.True(validator.IsValid(Load("unknown")));
            Assert.Null(validator.GetPrincipal(Load("unknown")));
            Assert.Null(validator.GetPrincipal(null));
            Assert.Equal("CertSSLTPNSUser", validator.GetPrincipal(Load("server")).Identity.AuthenticationType);
        }

        /// <summary>
        /// Builds the smallest action context for GetAllPrintJobs with the user on both the
        /// HttpContext and the request context; the response stays null when the attribute lets the
        /// request through.
        /// </summary>
        static HttpResponseMessage Authorize(System.Web.Http.AuthorizeAttribute attribute, IPrincipal user)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "https://localhost/LorroRo/v1/printJobList", ""), new HttpResponse(new StringWriter())) { User = user };
            HttpActionContext context = new HttpActionContext(new HttpControllerContext { Request = new HttpRequestMessage(), RequestContext = new HttpRequestContext { Principal = user }, ControllerDescriptor = new HttpControllerDescriptor(new System.Web.Http.HttpConfiguration(), "PrintJobList", typeof(PrintJobListController)) },
                new ReflectedHttpActionDescriptor(new HttpControllerDescriptor(new System.Web.Http.HttpConfiguration(), "PrintJobList", typeof(PrintJobListController)), typeof(PrintJobListController).GetMethod("GetAllPrintJobs")));
            attribute.OnAuthorization(context);
            return context.Response;
        }

        /// <summary>
        /// Run in an application domain of its own: once HttpContext.Current was set, the process
        /// reads its settings as a web application's.
        /// </summary>
        [Fact]
        public void AuthorizeAttributesRequireTheirCertificateType()
        {
            // Shares the current setup information, but HttpContext.Current set inside stays in
            // that domain, which is unloaded afterwards.
            AppDomain domain = AppDomain.CreateDomain("authorize", null, AppDomain.CurrentDomain.SetupInformation);
            try { domain.DoCallBack(CheckAuthorizeAttributes); }
            finally { AppDomain.Unload(domain); }
        }

        static void CheckAuthorizeAttributes()
        {
            // Both principals carry the same role, so only their authentication type distinguishes
            // them.
            IPrincipal device = new GenericPrincipal(new GenericIdentity("CN=alice@dalroto.example", "CertSSLTPMPSUser"), new[] { "User" });
            IPrincipal server = new GenericPrincipal(new GenericIdentity("CN=admin@dalroto.example", "CertSSLTPNSUser"), new[] { "User" });
            Assert.Null(Authorize(new CertifiedMobilePrintUserAuthorizeAttribute(), device));
            Assert.Equal(HttpStatusCode.Unauthorized, Authorize(new CertifiedMobilePrintUserAuthorizeAttribute(), server).StatusCode);
            // An empty GenericIdentity is not authenticated and is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, Authorize(new CertifiedMobilePrintUserAuthorizeAttribute(), new GenericPrincipal(new GenericIdentity(""), null)).StatusCode);
            Assert.Null(Authorize(new CertifiedTPMPSAuthorizeAttribute(), server));
            Assert.Equal(HttpStatusCode.Unauthorized, Authorize(new CertifiedTPMPSAuthorizeAttribute(), device).StatusCode);
        }

        static bool IsAuthorized(IIdentity identity)
        {
            Thread.CurrentPrincipal = new GenericPrincipal(identity, null);
            HttpRequestMessage request = new HttpRequestMessage();
            // Web API reads this property to decide whether a request is local, so the check runs
            // as for a local call.
            request.Properties["MS_IsLocal"] = new Lazy<bool>(() => true);
            return TPMPSRegistrationController.IsAuthorizedIdentity(request);
        }

        [Fact]
        public void OnlyAnAuthenticatedNegotiateWindowsIdentityIsAuthorized()
        {
            // The current process token lets the test build Windows identities with a chosen
            // authentication type.
            IntPtr token = WindowsIdentity.GetCurrent().Token;
            // Only a WindowsIdentity that is authenticated through Negotiate passes; a
            // GenericIdentity with the same type, an anonymous identity and NTLM are refused.
            Assert.False(IsAuthorized(new GenericIdentity("admin", "Negotiate")));
            Assert.False(IsAuthorized(WindowsIdentity.GetAnonymous()));
            Assert.False(IsAuthorized(new WindowsIdentity(token, "NTLM", WindowsAccountType.Normal, true)));
            Assert.True(IsAuthorized(new WindowsIdentity(token, "Negotiate", WindowsAccountType.Normal, true)));
        }

        [Fact]
        public void RegistrationRefusesAnIdentityThatIsNotAuthorized()
        {
            // A Basic identity is not accepted by IsAuthorizedIdentity, so registration answers
            // 401 before using the request data.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("admin", "Basic"), null);
            TPMPSRegistrationController controller = new TPMPSRegistrationController { Request = new HttpRequestMessage() };
            Assert.Equal(HttpStatusCode.Unauthorized, controller.TPMPSRegistration(new QUANELIX.LorroRo.SharedRes.Models.REST.RegistrationModelDTO { email = "admin@dalroto.example", step = 1 }).StatusCode);
        }

        [Fact]
        public void GeneratorMakesTheRequestedCertificateWithItsKeyInTheNamedContainer()
        {
            // True selects the machine key store; the fixed container name lets the test open the
            // key afterwards.
            CertificateGenerator generator = new CertificateGenerator(true, "QuanelixTestContainer");
            X509ExtensionCollection extensions = new X509ExtensionCollection();
            // Marked critical, so the assertions below can check that criticality survives the
            // conversion into the generator.
            extensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2"), new Oid("1.3.6.1.4.1.20697.2.2") }, true));
            // No SignatureAlgorithm is set, so the generator uses its SHA-256 with RSA default,
            // checked below.
            X509Certificate2 cert = generator.CreateSelfSignedCertificate(new CertificateGenerationRequest { Subject = "admin@dalroto.example", Extensions = extensions, ExpirationLength = TimeSpan.FromDays(30), KeySize = 1024 });

            Assert.Equal("CN=admin@dalroto.example", cert.Subject);
            Assert.Equal(cert.Subject, cert.Issuer);
            Assert.Equal("sha256RSA", cert.SignatureAlgorithm.FriendlyName);
            X509EnhancedKeyUsageExtension usage = Assert.IsType<X509EnhancedKeyUsageExtension>(cert.Extensions["2.5.29.37"]);
            Assert.True(usage.Critical);
            Assert.Equal("1.3.6.1.4.1.20697.2.2", usage.EnhancedKeyUsages[1].Value);
            // The tolerance allows for rounding of the stored validity times.
            Assert.InRange((cert.NotAfter - cert.NotBefore).TotalDays, 29.9, 30.1);
            Assert.True(cert.HasPrivateKey);

            // UseExistingKey makes the constructor throw when the container is missing instead of
            // creating a new key.
            CspParameters existing = new CspParameters { KeyContainerName = "QuanelixTestContainer", Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey };
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(existing))
            {
                Assert.Equal(1024, key.KeySize);
                // Equal moduli show that the certificate holds the key persisted in the named
                // container.
                Assert.Equal(((RSA)cert.PublicKey.Key).ExportParameters(false).Modulus, key.ExportParameters(false).Modulus);
            }
            generator.DeleteKeyContainer();
            // After deletion, opening the container with UseExistingKey must fail.
            Assert.Throws<CryptographicException>(() => new RSACryptoServiceProvider(existing));
        }

        [Fact]
        public void GeneratorKeepsAKeyWhoseCrtValueBeginsWithAZeroByte()
        {
            // a 1024-bit test key whose DP begins with a zero byte
            const string zeroLedKey = "<RSAKeyValue><Modulus>wioM9aUbQc4i4YwP+vjBy2RV3GjyXxlyTn7RqZTStX/1mQ81pH4Vk5TeyZmJyNNyDQYRlwSL2i2U6Cqh8V4XRsiII0zHqF0JpsqOq8ICPSlaG8jRkmWgh9ua2kVDZHEJUAdf5jONk9vYIdsyOAkdVJ5VBJKlXGXyw0xVMmdtqN0=</Modulus><Exponent>AQAB</Exponent><P>8NrTP3uRdhgRWKmeYKYzTkhjMEEoz5WTTYnkO2wpTdbhM9qflpfLoEgyL8zvg0RFD/mYuniLBkbdO1duWJ1YQw==</P><Q>zl+fLwpY2L5zeHPesdfA59U5ebrhlG+o1X05uwRlR8wNqHi7740PgXWksYa2K9AXwwy+LsuHqfvHxNBqKkP4Xw==</Q><DP>AA8NvgLNai2Bp6lEOw21YN7fMGK0f4U4c5tV5bUHv4IFbNZU4DyIJYLbXrBjaDlU+nlP1EeHAjfgaVYdQnVDKK==</DP><DQ>LqlMMrSiNg+JyDhap9dilIiPgEiS7J76i5rOzMxHoh4vEGKMC7PXR6wz2rfcxLc+SCm/bpEyUWrOVl/RQVEw/Q==</DQ><InverseQ>C9aXPLQBodugx85xu1/0Ay9ivT9ldevRXHWiVqnTVV9urN+mPyGPcmzYI6zH0hc1TFwuh6DfmeEi6swh7rBRSQ==</InverseQ><D>Sj6SHgw4U/1i0SQhqDIeyIthWZq3sy2jy+gqe9HwkH6RhymNtYyQ65HtbuFLEoPoBJrhdwHCCHeNjQlgS09TTo60KoGSWf5MBx2+7b8nsk1wQJulww/6NgYqV8M8U5JFn7o6XXzZomlnTGwnc4cCDt6rAzTVgr36zlsKrGj8UXE=</D></RSAKeyValue>";
            // The key is stored in the machine container first, so the generator works on this
            // fixed key rather than a new one.
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "QuanelixZeroLedKey", Flags = CspProviderFlags.UseMachineKeyStore }))
            {
                key.FromXmlString(zeroLedKey);
                // Persisting before disposal keeps the imported key in the container.
                key.PersistKeyInCsp = true;
            }
            CertificateGenerator generator = new CertificateGenerator(true, "QuanelixZeroLedKey");
            X509Certificate2 cert = generator.CreateSelfSignedCertificate(new CertificateGenerationRequest { Subject = "admin@dalroto.example", ExpirationLength = TimeSpan.FromDays(1), KeySize = 1024 });
            // The certificate carries its own copy of the private key from the PKCS#12, so the
            // container can be removed before the checks.
            generator.DeleteKeyContainer();

            Assert.True(cert.HasPrivateKey);
            // DP must come back with its leading zero byte, which is the case the PKCS#12 route in
            // CreateSelfSignedCertificate is there for.
            Assert.Equal(Convert.FromBase64String("AA8NvgLNai2Bp6lEOw21YN7fMGK0f4U4c5tV5bUHv4IFbNZU4DyIJYLbXrBjaDlU+nlP1EeHAjfgaVYdQnVDKK=="), ((RSA)cert.PrivateKey).ExportParameters(true).DP);
        }
    }
}
