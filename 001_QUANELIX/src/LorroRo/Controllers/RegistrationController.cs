/*
 * Issues a client certificate for a mobile device as a password-protected PKCS#12 download.
 * GetCertificate first has a remote service confirm the email and token pair. It then makes sure a
 * machine CA exists: when none is configured, it generates one, adds it to the LocalMachine
 * personal store, writes its subject and thumbprint into the web configuration, and puts a
 * public-only copy into a second store. Finally it reads the CA back by thumbprint and subject,
 * has it sign a new one-year certificate for the email, and returns it exported with the token as
 * password.
 */
using System.Net.Http;
using System.Net;
using System.Web.Http;
using System.Net.Http.Headers;
using QUANELIX.SharedRes.Classes;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Configuration;
using System;
using QUANELIX.SharedRes.Certificates;
using System.Security.Cryptography;
using CertLib;
using Newtonsoft.Json;
using System.Text;
using QUANELIX.SharedRes.Models;
using QUANELIX.SharedRes.Exceptions;

namespace QUANELIX.LorroRo.Controllers
{
	[RoutePrefix("v1")]
	public class RegistrationController : ApiController
	{
		/// <param name="eMail">the email the CA will create a certificate for</param>
		/// <param name="token">the io token retrieved by the android app</param>
		[Route("certificate")]
		[HttpGet]
		public HttpResponseMessage GetCertificate(string eMail, string token)
		{
			Logging.GetLogger().Trace("Request certificate?email={0}", eMail);
			
			// first check with fentelio if this is a valid token
			if (!IsTokenValid(eMail, token)) {
				Logging.GetLogger().Error("Token for user <{0}> did not validate!", eMail);
				// A failed or unreachable token check ends here with 401, before any store or
				// configuration is touched, because IsTokenValid turns network and parse errors
				// into false.
				return Request.CreateResponse(HttpStatusCode.Unauthorized, "The token could not be validated");
			}
			
			Logging.GetLogger().Trace("Starting to create cert for email <{0}>", eMail);
			
			try
			{
				X509Certificate2 ca = null;
				
				// do we have to create a CA?
				string CADN = WebConfigurationManager.AppSettings["CADNName"];
				string CAHash = WebConfigurationManager.AppSettings["CAHashString"];
				string CAStoreName = WebConfigurationManager.AppSettings["CAStoreName"];
				// A missing or empty store name falls back to AuthRoot, the store that receives
				// the public CA copy below.
				if (CAStoreName == null || CAStoreName == "")
				{
					CAStoreName = "AuthRoot";
				}

				// Only an empty CADNName triggers CA creation; a configured name whose thumbprint
				// is not in the store is not rebuilt here and ends in the 409 below.
				if (CADN == null || CADN == "")
				{
					Logging.GetLogger().Trace("CA not configured ... creating a new one");
					X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
					// OpenExistingOnly makes Open throw if the store is absent, and the outer
					// catch turns that into 500.
					store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

					// delete existing certificate authorities for this device -- we should only have one at a time ...
					RemoveTPMPSCAs(store);

					CertificateGenerator cg = new CertificateGenerator(true);
					ca = CreateCertificateAuthority(cg, "DalroToMobilePrint Instance CA");
					store.Add(ca);
					store.Close();

					CADN = ca.SubjectName.Name;
					// GetCertHash gives the SHA-1 thumbprint; BitConverter writes it as
					// dash-separated uppercase hex, so removing the dashes yields the plain hex
					// form that FindByThumbprint matches below.
					CAHash = BitConverter.ToString(ca.GetCertHash()).Replace("-","");

					// store CADN and CAHash => App.Config
					System.Configuration.Configuration config = WebConfigurationManager.OpenWebConfiguration(HttpContext.Current.Request.ApplicationPath);
					// Each key is removed before it is added so that the saved value replaces any
					// old one.
					config.AppSettings.Settings.Remove("CADNName");
					config.AppSettings.Settings.Add("CADNName", CADN);
					config.AppSettings.Settings.Remove("CAHashString");
					config.AppSettings.Settings.Add("CAHashString", CAHash);
					config.Save();

					store = new X509Store(CAStoreName, StoreLocation.LocalMachine);
					store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
					
					// delete existing certificate authorities for this device -- we should only have one at a time ...
					RemoveTPMPSCAs(store);
					
					// Add to OS TrustedRoot store - this is needed to be a valid anchor for that CAChain!!
					X509Certificate2 ca4AuthRoot = new X509Certificate2();
					// Exporting as Cert carries only the public certificate, so the private key
					// stays in the personal store.
					ca4AuthRoot.Import(ca.Export(X509ContentType.Cert));

					store.Add(ca4AuthRoot);
					store.Close();
					Logging.GetLogger().Trace("New CA created");
				}
				
				// The CA is always read back from the store, whether it was just created or
				// already configured, so both paths use the same store-backed instance.
				ca = null;
				X509Store lmStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
				lmStore.Open(OpenFlags.OpenExistingOnly);
				// readonly would not even work for Admin users !?
				X509Certificate2Collection certsInStore = lmStore.Certificates.Find(X509FindType.FindByThumbprint, CAHash, false);
				lmStore.Close();
				if (certsInStore.Count > 0) {
					X509Certificate2Enumerator etor = certsInStore.GetEnumerator();
					while(etor.MoveNext()) {
						X509Certificate2 cert = etor.Current;
						// Among the thumbprint matches, the first whose subject equals CADN,
						// ignoring case, becomes the signing CA.
						if (String.Compare(cert.SubjectName.Name, CADN, true) == 0) {
							ca = cert;
							break;
						}
					}
				}

				if (ca == null) {
					Logging.GetLogger().Trace("Configured CA not found. Giving up.");
					// A 409 means the configuration names a CA that the personal store does not
					// hold.
					return new HttpResponseMessage { StatusCode = HttpStatusCode.Conflict };
				}
				
				// let the CA create a certificate for this device:
				CertificateGenerator cgSub = new CertificateGenerator(true);
				X509Certificate2 cert2Install = CreateSubordinate(cgSub, eMail);
				X509Certificate2 cert2Export = SignIt(cert2Install, ca);
				// The generated private key is attached to the signed certificate so that the PFX
				// carries both.
				cert2Export.PrivateKey = cert2Install.PrivateKey;
				// The token doubles as the PFX password, so the app needs the same token to import
				// the file.
				byte[] pfxAsBytes = cert2Export.Export(X509ContentType.Pfx, token);
				// The device key container is deleted once the bytes exist, so the key lives on
				// only inside pfxAsBytes.
				cgSub.DeleteKeyContainer();
				
				Logging.GetLogger().Trace("New cert created with size {0}", pfxAsBytes.Length);
				
				HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
				response.Content = new StreamContent(new System.IO.MemoryStream(pfxAsBytes));
				response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-pkcs12");
				ContentDispositionHeaderValue cdhv = new ContentDispositionHeaderValue("attachment"); 
				cdhv.FileName = "GetCertificate.pfx";
				response.Content.Headers.ContentDisposition = cdhv;
				
				Logging.GetLogger().Trace("Response created");
				return response;
			} catch (Exception exp) {
				Logging.GetLogger().Error("Exception occured: {0}", exp.ToString());
				// Any failure in creating the CA, looking it up or signing comes back as 500 with
				// the exception message.
				return Request.CreateResponse(HttpStatusCode.InternalServerError, exp.Message);
			}
		}

		// will delete all self signed certs with this subject name. Should be only one of them ...
		private void RemoveTPMPSCAs(X509Store store)
		{
			// Certificates are chosen by subject name alone, so every certificate carrying this CA
			// name in the store is removed.
			CertificateSelector cs = new CertificateSelector(store);
			cs.SubjectName = "DalroToMobilePrint Instance CA";
			try {
				foreach (X509Certificate2 cert in cs.MatchingCertificates()) {
					Logging.GetLogger().Trace("Deleting old TPMPS CA in store <{1}>: {0}", cert.GetCertHashString(), store.Name);
					store.Remove(cert);
				}
			} catch (Exception exp) {
				// Lookup errors are logged at trace level and swallowed, so CA creation goes on
				// even if old CAs remain.
				Logging.GetLogger().Trace("When finding old CA certificates for TPMPS in <{1}> of LocalMachine: {0}", exp.ToString(), store.Name);
			}
		}

		/// <summary>
		/// Create self signed CA certificate with pkix store backend
		/// </summary>
		/// <param name="cg">the certificate generator</param>
		/// <param name="subject">subjects name - will be prefixed with "CN="</param>
		/// <returns>the newly created CA</returns>
		static X509Certificate2 CreateCertificateAuthority(CertificateGenerator cg, string subject)
		{
			CspParameters cspParams = new CspParameters();		// for portability reasons - this is an RSA deservice
			cspParams.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
	        cspParams.ProviderType = 24; 	// PROV_RSA_AES;
	        cspParams.KeyContainerName = cg.KeyContainerName;
	        cspParams.KeyNumber = (int)KeyNumber.Signature;
	        cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

	        X509ExtensionCollection extensions = new X509ExtensionCollection();
	        // The arguments mean: is a CA, no path length constraint (so the 0 is ignored), and
	        // not critical.
	        extensions.Add(new X509BasicConstraintsExtension(true, false, 0, false));
	        extensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign |
	                                                 X509KeyUsageFlags.KeyCertSign |
	                                                 X509KeyUsageFlags.KeyAgreement |
	                                                 X509KeyUsageFlags.DataEncipherment |
	                                                 X509KeyUsageFlags.KeyEncipherment |
	                                                 X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, false));

	        CertificateGenerationRequest req = new CertificateGenerationRequest();
	        req.Subject = subject;
	        req.Parameters = cspParams;
	        req.SignatureAlgorithm = "1.2.840.113549.1.1.11"; // SAH256 with RSA
	        // 365 × 20 + 5 = 7305 days, which is twenty years plus five leap days.
	        req.ExpirationLength = TimeSpan.FromDays(365 * 20 + 5);		// expiration of strongest cert - 20 years should be enought?!!
	        req.KeySize = 2048;
	        req.Extensions = extensions;
	        return cg.CreateSelfSignedCertificate(req);
		}

		static X509Certificate2 CreateSubordinate(CertificateGenerator cg, string subject)
		{
			OidCollection oids = new OidCollection();
			oids.Add(CertificateSelector.WellKnownOid.ClientAuthentification);
			// Client authentication plus a custom OID go into an EKU extension marked critical, so
			// the certificate is valid only for these purposes.
			oids.Add(CertificateSelector.WellKnownOid.IssuedByDalroToMobileServer);

			X509ExtensionCollection extensions = new X509ExtensionCollection();
	        extensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
	        extensions.Add(new X509EnhancedKeyUsageExtension(oids, true));
	        
	        CertificateGenerationRequest req = new CertificateGenerationRequest();
	        req.Subject = subject;
	        req.Extensions = extensions;
	        // SignIt reads this span back from NotBefore and NotAfter, so it also sets the
	        // lifetime of the signed certificate.
	        req.ExpirationLength = TimeSpan.FromDays(365);
	        req.KeySize = 2048;
	        return cg.CreateSelfSignedCertificate(req);
		}

		static X509Certificate2 SignIt(X509Certificate2 subordinate, X509Certificate2 CA)
		{
			CertificateSigningRequest signReq = new CertificateSigningRequest();
			signReq.KeySpecification = (int)KeyNumber.Signature;
			signReq.Certificate = subordinate;
			// For example, a certificate running from day 0 to day 365 yields a 365-day span, so
			// the signed copy keeps the same length.
			signReq.ExpirationLength = subordinate.NotAfter - subordinate.NotBefore;
			return CertificateSigner.SignCertificate(signReq, CA);
		}

        /// <summary>
        /// checks if a token is certified by fentelio
        /// </summary>
        /// <param name="eMail">eMail of the user</param>
        /// <param name="token">token supplied by user</param>
        /// <returns>true if valid</returns>
        private bool IsTokenValid(string eMail, string token)
        {
            FENTELIOCertWebClient wc = new FENTELIOCertWebClient();
            try
            {
                // Both values are URI-escaped, and a null email or token is sent as an empty
                // value.
                string url = "https://api.mobileprint.example/fentelio/v1/isValidCAToken?email=" + Uri.EscapeDataString(eMail ?? "") + "&token=" + Uri.EscapeDataString(token ?? "");

                byte[] data = wc.DownloadData(url);
                // The exception is caught below, so an empty reply counts as an invalid token.
                if (data.Length == 0) throw new QuanelixException ("Empty result from FENTELIO server for isValidCAToken");
                
                Logging.GetLogger().Info("returned data: {0}", System.Text.Encoding.Default.GetString(data));
                // The body is decoded with the system default encoding; a null result or a missing
                // field faults into the general catch, which gives false.
                UserDeviceCATokenResponseDTO info = JsonConvert.DeserializeObject<UserDeviceCATokenResponseDTO>(System.Text.Encoding.Default.GetString(data));
                return info.tokenValid;
            } 
            catch (System.Net.WebException exp)
            {
                Logging.GetLogger().Error("Error asking FENTELIO for auth in IsTokenValid: " + exp.ToString());
            } catch (Exception exp)
            {
                Logging.GetLogger().Error("Fatal error while asking FENTELIO for auth: " + exp.ToString());
            }
            // Every failure path lands here, so only an explicit tokenValid of true lets a
            // certificate be issued.
            return false;
        }

	}
}
