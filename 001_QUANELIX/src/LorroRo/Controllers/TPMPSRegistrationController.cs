/*
 * Runs a two-step client-certificate registration against the remote FENTELIO registration
 * endpoint and, once a signed certificate comes back, rewrites web.config settings. Step 1 removes
 * matching certificates from the local machine's personal store and creates a new self-signed one;
 * it keeps that certificate only if the remote side reports that validation was sent. Step 2 finds
 * the pending self-signed certificate, sends it again and, on OkCertSigned, swaps it for the
 * signed copy. Both steps share one TPMPSRegStatus, whose Result starts at uint.MaxValue as a
 * not-yet-set marker, plus one open X509Store and one CertificateGenerator used for cleanup. After
 * a signed certificate, the client-certificate subject, LDAP URL and external URL are written, and
 * the server TLS certificate may be replaced through UpdateServerSSLCert.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Principal;
using System.Web.Http;
using QUANELIX.LorroRo.SharedRes.Models.REST;
using DalroTo.Alneren.Service.ActionFilter;
using QUANELIX.SharedRes.Certificates;
using QUANELIX.SharedRes.Classes;
using QUANELIX.SharedRes.Exceptions;
using QUANELIX.Transport.Models;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QUANELIX.LorroRo.Tools;
using CertLib;
using System.Text;
using System.Data;

namespace QUANELIX.LorroRo.Controllers
{
    [RoutePrefix("v1")]
    public class TPMPSRegistrationController : ApiController
    {
        [Route("TPMPSRegistration")]
        [HttpPost]
        [Authorize()]
        public HttpResponseMessage TPMPSRegistration([FromBody]RegistrationModelDTO registrationModelRequest_)
        {
            Logging.GetLogger().Trace("Request TPMPSRegistration");

            // The Authorize attribute alone is not enough: the Windows identity must also pass
            // IsAuthorizedIdentity, otherwise a bare 401 is returned before anything is touched.
            if (!IsAuthorizedIdentity(Request))
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }

            // no model attribute is used here because we need to use the default model binding in this case
            if (!ModelState.IsValid)
            {
                // Unlike ValidateModelAttribute, this 400 carries no body with the model-state
                // errors.
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            Logging.GetLogger().Trace("Entering TPMPSRegistration for email <{0}>, LDAPUrl <{1}>  with step: {2} and external url <{3}>", registrationModelRequest_.email, registrationModelRequest_.ldapUrl, registrationModelRequest_.step, registrationModelRequest_.extUrl);

            // let's get all paramaters out ...
            int step = registrationModelRequest_.step;
            // Throws on a null or malformed address and is not caught here, so such a request
            // fails before any certificate work. The host part names the key container and the
            // full address becomes the certificate subject.
            MailAddress ma = new MailAddress(registrationModelRequest_.email);

            TPMPSRegistrationDTO regData = new TPMPSRegistrationDTO();

            // will be deserialized to TPMPSRegistrationResponseDTO in case of error
            TPMPSRegistrationResponseDTO objResponse = null;

            // init status
            TPMPSRegStatus regStatus = new TPMPSRegStatus();
            // uint.MaxValue means no result has been set yet; step 2 relies on this to detect that
            // certificate selection already failed.
            regStatus.Result = uint.MaxValue;

            try
            {
                // The account name is the machine name plus "$", the computer's own account;
                // outside a domain this throws, MachineSID is left unset and registration
                // continues.
                WindowsIdentity identity = new WindowsIdentity(Environment.MachineName + "$");
                regStatus.MachineSID = identity.User.Value;
            }
            catch
            {
                Logging.GetLogger().Error("TPMPSRegistration: Could not retrieve machine's SID (not member of a windows domain ?)");
            }

            // One generator per request; its DeleteKeyContainer is what the failure paths below
            // call, so this same instance is used for cleanup in both steps.
            CertLib.CertificateGenerator gen = new CertLib.CertificateGenerator(true, "DalroToMobilePrintClientCert" + ma.Host);

            X509Certificate2 newcert = null;

            // (20 * 365) + 5
            TimeSpan CertExpirationLength = TimeSpan.FromDays(7305);  // For 20 years

            // inits cert store for TPMPS machine
                UTF8Encoding encoding = new UTF8Encoding();
                // Local machine personal store, opened writable; OpenExistingOnly makes this throw
                // instead of creating the store when it is absent. It stays open for the whole
                // request because step 1, step 2 and UpdateServerSSLCert all add or remove
                // certificates in it.
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            Logging.GetLogger().Trace("TPMPSRegistration after open");
                
            // Only steps 1 and 2 exist; any other value returns 501 without contacting the remote
            // side.
            if (step == 1)
            {
                //Step 1:  * Generate Key Pair and self-signed cert & delete all previous certificates that are used for TPMPS
                CertificateSelector selector = new CertificateSelector(store);
                selector.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.ClientAuthentification);
                selector.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.IssuedToDalroToMobileServer);
                try
                {
                    // Earlier registration certificates matching the two usages are removed so
                    // that only the new one will be found in step 2; an error while enumerating or
                    // removing is only traced and step 1 goes on.
                    foreach (var cert in selector.MatchingCertificates())
                    {
                        store.Remove(cert);
                    }
                }
                catch (System.Exception ex)
                {
                    Logging.GetLogger().Trace("When finding matching certificates for FENTELIO: {0}", ex.ToString());
                }

                OidCollection enhancedKeyUsages = new OidCollection();
                enhancedKeyUsages.Add(CertificateSelector.WellKnownOid.ClientAuthentification);
                enhancedKeyUsages.Add(CertificateSelector.WellKnownOid.IssuedToDalroToMobileServer);
                

                X509ExtensionCollection extColl = new X509ExtensionCollection();
                // The last argument is the critical flag: key usage is non-critical, while the
                // enhanced key usage holding the two OIDs below is marked critical.
                extColl.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
                extColl.Add(new X509EnhancedKeyUsageExtension(enhancedKeyUsages, true));

                CertificateGenerationRequest genRequest = new CertificateGenerationRequest()
                {
                    Subject = ma.Address,
                    Extensions = extColl,
                    ExpirationLength = CertExpirationLength,
                    KeySize = 2048
                };

                // The new self-signed certificate is not added to the store yet; that only happens
                // below if the remote side answers OkValidationSent or
                // OkDomainInUseValidationSent.
                newcert = gen.CreateSelfSignedCertificate(genRequest);

                //2.  * private key writing to CERT manager is done on service side

                //3.  * packing TPMPSRegistrationDTO
                //      including cert in DER format 
                regData.cert = newcert;
                // IsNewCert marks this as a first submission; step 2 sends None for the same
                // certificate.
                regData.flags = (uint)TPMPSRegFlags.IsNewCert;
            }
            else if (step == 2)
            {
                CertificateSelector selector = new CertificateSelector(store);
                selector.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.ClientAuthentification);
                selector.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.IssuedToDalroToMobileServer);

                try
                {
                    // Takes the first matching certificate that has a readable private key and is
                    // self-signed; a signed certificate from an earlier run is skipped because its
                    // issuer differs from its subject.
                    foreach (var cert in selector.MatchingCertificates())
                    {
                        Logging.GetLogger().Trace("TPMPSRegistration checking cert {0}", cert.Subject);

                        if (cert.HasPrivateKey)
                        {
                            // later on we could also verify that the public key exists, in case of we have a client certificate
                            try
                            {
                                // Reading PrivateKey can throw when the process lacks access to
                                // the key. That is logged and rethrown into the generic catch
                                // below, which rethrows again, so the request ends with an
                                // exception rather than a status.
                                if (cert.PrivateKey == null)
                                {
                                    Logging.GetLogger().Trace("rejecting cert <{0}> because it has private key set to null", cert.Subject);
                                    continue;
                                }
                            }
                            catch (CryptographicException ex)
                            {
                                Logging.GetLogger().Error("got CryptographicException for private key of cert <{0}>. Check the accesslists of the certificate! exception: {1}", cert.Subject, ex.ToString());
                                throw;
                            }

                            // the pending certificate is the self signed one
                            if (cert.Subject == cert.Issuer)
                            {
                                newcert = cert;
                                Logging.GetLogger().Trace("TPMPSRegistration take the first candidate");
                                break;
                            }
                        }
                    }

                    if (newcert == null)
                    {
                        // Thrown only to reach the catch just below, which turns "none found" into
                        // ErrKeyPairGenerationFailed without failing the request.
                        throw new QuanelixException("no pending certificate found.", new KeyNotFoundException("No certificate matching the search criteria could be found."));
                    }
                }
                catch (QuanelixException tpex)
                {
                    Logging.GetLogger().Error("TPMPSRegistration QuanelixException in cert selection: {0}", tpex.ToString());
                    // newcert stays null here, so the upload is skipped and the step 2 early exit
                    // below returns 200 with this error result.
                    regStatus.Result = (uint)TPMPSRegResult.ErrKeyPairGenerationFailed;
                }
                catch (Exception ex)
                {
                    Logging.GetLogger().Error("TPMPSRegistration exception in cert selection: {0}", ex.ToString());
                    regStatus.Result = (uint)TPMPSRegResult.ErrKeyPairGenerationFailed;
                    // This path also sets the result, but the rethrow means that result is never
                    // sent.
                    throw;
                }

                //1.  * Get pending cert in cert store
                //2.  * packing TPMPSRegistrationDTO 
                regData.cert = newcert;
                regData.flags = (uint)TPMPSRegFlags.None;
           }
            else
            {
                // should never happen... 
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }

            Logging.GetLogger().Trace("TPMPSRegistration before newcert...");

            // No upload happens without a certificate; in step 2 that leaves objResponse null.
            if (newcert != null)
            {
                WebClient fentelioClient = new WebClient();

                try
                {
                    Logging.GetLogger().Trace("Calling UploadData to <{0}> with parameter: {1}", "https://api.vendor.example/fentelio/v1/TPMPSRegistration", Newtonsoft.Json.JsonConvert.SerializeObject(regData));

                    fentelioClient.Headers.Add("Content-Type", "application/json");
                    // UploadData sends a POST by default; the body is the UTF-8 JSON of regData,
                    // including the certificate and flags.
                    Byte[] response = fentelioClient.UploadData("https://api.vendor.example/fentelio/v1/TPMPSRegistration", encoding.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(regData)));

                    // The reply is decoded as UTF-8, like the request.
                    objResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<TPMPSRegistrationResponseDTO>(encoding.GetString(response));
                }
                catch (WebException ex)
                {
                    Logging.GetLogger().Error("Error asking FENTELIO for auth: " + ex.ToString());

                    // WebClient raises WebException both for transport errors and for non-success
                    // HTTP statuses. In step 1 the freshly generated key is discarded; in step 2
                    // nothing is removed, so the pending certificate stays in the store and a
                    // later step 2 call can pick it up again.
                    if (step == 1)
                    {
                        gen.DeleteKeyContainer();
                    }

                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);

                }
                catch (Exception ex)
                {
                    // Any other failure, such as a reply that cannot be deserialized, gets the
                    // same cleanup and a 500.
                    Logging.GetLogger().Error("Fatal error while asking FENTELIO for auth: " + ex.ToString());

                    if (step == 1)
                    {
                        gen.DeleteKeyContainer();
                    }

                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }


            if (step == 1)
            {
                // A null objResponse here means the remote reply deserialized to null, for example
                // an empty reply body.
                if (objResponse == null)
                {
                    Logging.GetLogger().Error("TPMPSRegistration objResponse == null");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
                // Only the two ValidationSent answers keep the certificate, and both are reported
                // to the caller as OkValidationSent. Every other answer deletes the key container
                // and stores nothing. Step 1 never sets OkCertSigned, so the config update after
                // the label is skipped.
                switch (objResponse.status)
                {
                    case (uint)TPMPSRegResult.ErrDomainInUseAccessDenied:
                        Logging.GetLogger().Warn("TPMPSRegistration ErrDomainInUseAccessDenied");
                        regStatus.Result = (uint)TPMPSRegResult.ErrDomainInUseAccessDenied;
                        gen.DeleteKeyContainer();
                        break;
                    case (uint)TPMPSRegResult.OkValidationSent:
                        Logging.GetLogger().Trace("TPMPSRegistration OkValidationSent");
                        regStatus.Result = (uint)TPMPSRegResult.OkValidationSent;

                        if (newcert != null)
                        {
                            store.Add(newcert);
                        }
                        break;
                    case (uint)TPMPSRegResult.OkDomainInUseValidationSent:
                        Logging.GetLogger().Info("TPMPSRegistration OkDomainInUseValidationSent");
                        regStatus.Result = (uint)TPMPSRegResult.OkValidationSent;

                        if (newcert != null)
                        {
                            store.Add(newcert);
                        }
                        break;
                    default:
                        Logging.GetLogger().Error("TPMPSRegistration error status: {0}", objResponse.status);
                        regStatus.Result = (uint)TPMPSRegResult.ErrUnexpected;
                        gen.DeleteKeyContainer();
                        break;
                }
            }
            else if (step == 2)
            {
                Logging.GetLogger().Trace("evaluating result for step 2");
                // early exit 
                if (regStatus.Result != uint.MaxValue)
                {
                    // Before this point Result is only set when certificate selection failed, to
                    // ErrKeyPairGenerationFailed. Jumping to the label skips the status checks
                    // and, since that result is not OkCertSigned, it is returned with 200.
                    goto update_config_and_return_late;
                }

                if ((objResponse == null) || (newcert == null))
                {
                    Logging.GetLogger().Error("TPMPSRegistration ((objResponse == null) || (newcert == null))");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }

                // Every case jumps to the common label; the two awaiting-validation answers leave
                // the pending certificate in place, so step 2 can be called again.
                switch (objResponse.status)
                {
                    case (uint)TPMPSRegResult.OkAwaitingValidation:
                        Logging.GetLogger().Trace("TPMPSRegistration step2: OkAwaitingValidation");
                        regStatus.Result = (uint)TPMPSRegResult.OkAwaitingValidation;
                        goto update_config_and_return_late;
                    case (uint)TPMPSRegResult.OkDomainInUseAwaitingValidation:
                        Logging.GetLogger().Trace("TPMPSRegistration step2: OkDomainInUseAwaitingValidation");
                        regStatus.Result = (uint)TPMPSRegResult.OkDomainInUseAwaitingValidation;
                        goto update_config_and_return_late;
                    case (uint)TPMPSRegResult.OkCertSigned:
                        Logging.GetLogger().Trace("TPMPSRegistration step2: OkCertSigned");

                        //1.  * replace new key cert with signed cert in cert store
                        // private key needs to be reinserted this way, because 
                        // in step 1 it was already installed
                        objResponse.cert.PrivateKey = newcert.PrivateKey;

                        // The signed copy is added before the self-signed one is removed, so if
                        // Add throws the pending certificate is still in the store.
                        store.Add(objResponse.cert);

                        //2.  * remove self-signed new key cert
                        store.Remove(newcert);

                        regStatus.Result = (uint)TPMPSRegResult.OkCertSigned;

                        //update_config
                        goto update_config_and_return_late;
                    // OkValidationSent at this stage is treated like a denial: both map to
                    // ErrDomainInUseAccessDenied, and the pending certificate and its key
                    // container are removed.
                    case (uint)TPMPSRegResult.ErrDomainInUseAccessDenied:
                    case (uint)TPMPSRegResult.OkValidationSent:
                        Logging.GetLogger().Trace("TPMPSRegistration step2: ErrDomainInUseAccessDenied or OkValidationSent status: {0}", objResponse.status);
                        regStatus.Result = (uint)TPMPSRegResult.ErrDomainInUseAccessDenied;

                        //1.  * remove self-signed new key cert
                        store.Remove(newcert);
                        gen.DeleteKeyContainer();
                        goto update_config_and_return_late;
                    default:
                        // Any other status also removes the pending certificate and key, so a
                        // later step 2 call finds nothing and the registration has to begin again
                        // at step 1.
                        Logging.GetLogger().Error("TPMPSRegistration step2: unexpected here. status: {0}", objResponse.status);
                        regStatus.Result = (uint)TPMPSRegResult.ErrUnexpected;

                        //1.  * remove self-signed new key cert
                        store.Remove(newcert);
                        gen.DeleteKeyContainer();
                        goto update_config_and_return_late;
                }
            }
            else
            {
                // should never happen... 
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }

            // Reached by falling through from step 1 and by every step 2 branch; the web.config
            // work below runs only for OkCertSigned.
            update_config_and_return_late:

            // here we should only check for regresult OkCertSigned or something error depending values
            if (regStatus.Result == (uint)TPMPSRegResult.OkCertSigned)
            {

                // Opens the running application's web.config so settings can be changed in memory
                // and written back by Save.
                System.Configuration.Configuration rootWebConfig = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration(System.Web.HttpContext.Current.Request.ApplicationPath);

                // Write new client cert to config. If for any reason the cert subject name is invalid, we may NOT save the web.config, 
                // because this would brick the server (remote clients with outdated cert would not be able to access TPMPS anymore)
                if (objResponse != null && objResponse.cert != null)
                {
                    // set new CN to web.config variable
                    System.Configuration.KeyValueConfigurationElement subjectToWrite = rootWebConfig.AppSettings.Settings["TPMPSClientCert"];
                    Logging.GetLogger().Trace("changing TPMPSClientCert in web.config from <{0}> to new value <{1}>", subjectToWrite != null ? subjectToWrite.Value : "N/A", objResponse.cert.Subject);
                    // Remove then Add replaces the entry with the new subject; the same pattern is
                    // used for LDAPUrl and LorroRoUrl below.
                    rootWebConfig.AppSettings.Settings.Remove("TPMPSClientCert");
                    rootWebConfig.AppSettings.Settings.Add("TPMPSClientCert", objResponse.cert.Subject);
                }
                else
                {
                    // No setting has been changed before this Save, and the signed certificate is
                    // already in the store when the 500 goes back to the caller.
                    rootWebConfig.Save();
                    Logging.GetLogger().Error("TPMPSClientCert could not be set in web.config because objResponse.cert is invalid/null");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }

                // set LDAP URL if given ...
                if (!string.IsNullOrEmpty(registrationModelRequest_.ldapUrl))
                {
                    System.Configuration.KeyValueConfigurationElement ldapUrlValue = rootWebConfig.AppSettings.Settings["LDAPUrl"];
                    Logging.GetLogger().Trace("changing LDAPUrl in web.config from <{0}> to new value <{1}>", ldapUrlValue != null ? ldapUrlValue.Value : "N/A", registrationModelRequest_.ldapUrl);
                    // set new ldapUrl to web.config variable
                    rootWebConfig.AppSettings.Settings.Remove("LDAPUrl");
                    rootWebConfig.AppSettings.Settings.Add("LDAPUrl", registrationModelRequest_.ldapUrl);
                }
                else
                {
                    Logging.GetLogger().Warn("LDAPUrl was not changed in web.config because new value was not given in registrationRequest");
                }

                
                // The external URL is stored and, unless that is disabled, the server TLS
                // certificate is checked against its host.
                if (!string.IsNullOrEmpty(registrationModelRequest_.extUrl))
                {
                    System.Configuration.KeyValueConfigurationElement tpmpsUrlValue = rootWebConfig.AppSettings.Settings["LorroRoUrl"];
                    Logging.GetLogger().Trace("changing LorroRoUrl in web.config from <{0}> to new value <{1}>", tpmpsUrlValue != null ? tpmpsUrlValue.Value : "N/A", registrationModelRequest_.extUrl);
                    // set new tpmpsUrl to web.config variable
                    rootWebConfig.AppSettings.Settings.Remove("LorroRoUrl");
                    rootWebConfig.AppSettings.Settings.Add("LorroRoUrl", registrationModelRequest_.extUrl);

                    // The server-ssl certificate must match the website URL, otherwise eg chrome browsers will refuse 
                    // connection with ERR_CERT_COMMON_NAME_INVALID .
                    // If a match is NOT found in the certificate store we update the SSL cert according to current CA settings
                    bool shouldNotUpdateSSLCert = false;
                    // For AllowSSLCertUpdate, a missing or empty value allows the update and
                    // "false" in any letter case disables it. A value bool.Parse rejects, such as
                    // "no", throws; that is only traced and leaves the update enabled.
                    try
                    {
                        System.Configuration.KeyValueConfigurationElement tpmpsAllowSSLcertUpdateValue = rootWebConfig.AppSettings.Settings["AllowSSLCertUpdate"];
                        if (tpmpsAllowSSLcertUpdateValue != null)
                        {
                            string strValue = tpmpsAllowSSLcertUpdateValue.Value;
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                if (!bool.Parse(strValue))
                                {
                                    shouldNotUpdateSSLCert = true;
                                    Logging.GetLogger().Trace("Check for matching SSL server certificate was disabled in web.config AllowSSLCertUpdate = {0}", strValue);
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        Logging.GetLogger().Trace("An error occured while trying to read the value for AllowSSLCertUpdate from the web.config. Please make sure that this value contains a valid bool setting");
                    }
                    // A false result from UpdateServerSSLCert is only logged; the new settings are
                    // still saved below.
                    if (!shouldNotUpdateSSLCert) 
                    {
                        // update/create server-ssl cert to match the external TPMPS url
                        if (UpdateServerSSLCert(registrationModelRequest_.extUrl, store))
                        {
                            Logging.GetLogger().Trace("Matching SSL server certificate found or installed and configured.");
                        }
                        else
                        {
                            Logging.GetLogger().Error("Could not update Server-SSL certificate to match the requested external URL!");
                        }
                    }
                }
                else
                {
                    Logging.GetLogger().Warn("LorroRoUrl was not changed in web.config because new value was not given in registrationRequest");
                }
                
                // LDAPUrl, LorroRoUrl and TPMPSClientCert are saved together in one write at the
                // end.
                rootWebConfig.Save();
            }

            // Every path that gets here answers 200 whatever Result holds, for example 200 with
            // ErrDomainInUseAccessDenied, so callers must read Result.
            HttpResponseMessage res = new HttpResponseMessage(HttpStatusCode.OK);
            res.Content = new ObjectContent<TPMPSRegStatus>(regStatus, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return res;
        }

        /// <summary>
        /// Shared gate for both controllers. It refuses a null or anonymous identity, an
        /// unauthenticated one, one not authenticated by Negotiate, and the system account unless
        /// the request is local.
        /// </summary>
        public static bool IsAuthorizedIdentity(System.Net.Http.HttpRequestMessage Request)
        {
            try
            {
                bool local = Request.IsLocal();
                // The cast throws if the current principal's identity is not a Windows identity.
                // Like the explicit throw below, that lands in the catch, so every refusal ends in
                // a logged false rather than an exception.
                WindowsIdentity windowsIdentity = (WindowsIdentity)System.Threading.Thread.CurrentPrincipal.Identity;
                if ((windowsIdentity == null) || windowsIdentity.IsAnonymous || (windowsIdentity.IsSystem && !local) ||
                    (!windowsIdentity.IsAuthenticated || windowsIdentity.AuthenticationType != "Negotiate"))
                {
                    string msg = String.Format("refusing request (islocal: {4}) because of identy check. Name: <{0}>, isauthenticated: {1}, AuthenticationType: <{3}>, isSystem: {2}",
                                        windowsIdentity.Name, windowsIdentity.IsAuthenticated, windowsIdentity.IsSystem, windowsIdentity.AuthenticationType, local);
                    Logging.GetLogger().Trace(msg);
                    throw new Exception("identity check failed");
                }
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Error("IsAuthorizedIdentity: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Makes the TLS certificate served at extUrl name extUrl's host, creating and binding a
        /// new self-signed one when it does not. Returns false when the URL cannot be reached or
        /// parsed, true on a match, otherwise the binding result.
        /// </summary>
        private bool UpdateServerSSLCert(string extUrl, X509Store store)
        {
            // Reads the certificate actually presented at the URL, not one from the store; null
            // means none could be fetched.
            X509Certificate2 installedCert = Tools.IISUtil.GetSSLServerCertificate(extUrl);
            if (installedCert == null)
            {
                Logging.GetLogger().Error("Could not reach external TPMPS URL: " + extUrl);
                return false;
            }
            string extUrlHost = "";
            try
            {
                Uri uri = new Uri(extUrl);
                extUrlHost = uri.Host;
                // A URI that parses but has no host part, such as a file path URI, is rejected
                // like a parse failure.
                if (extUrlHost == "")
                {
                    throw new Exception("Empty host name.");
                }
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Error("Wrong external TPMPS URL: " + extUrl + " (" + ex.ToString() + ")");
                return false;
            }
            // With host Print.Example.com, a subject "CN=print.example.com" matches because case
            // is ignored. A subject with more fields, such as "CN=print.example.com, O=X", does
            // not match and leads to a new certificate.
            if (installedCert.Subject.Equals("CN=" + extUrlHost, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            Logging.GetLogger().Trace("external TPMPS URL <{0}> differs from current SSL certificate <{1}>. Will create new one...",
                extUrl, installedCert.Subject);

            // Unlike the client certificate, this one carries only the server-authentication
            // usage, and its subject is the bare host name.
            CertLib.CertificateGenerator gen = new CertLib.CertificateGenerator(true);

            OidCollection enhancedKeyUsages = new OidCollection();
            enhancedKeyUsages.Add(CertificateSelector.WellKnownOid.ServerAuthentification);
            X509ExtensionCollection extColl = new X509ExtensionCollection();
            extColl.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
            extColl.Add(new X509EnhancedKeyUsageExtension(enhancedKeyUsages, true));

            CertificateGenerationRequest genRequest = new CertificateGenerationRequest()
            {
                Subject = extUrlHost,
                Extensions = extColl,
                // (20 * 365) + 5
                ExpirationLength = TimeSpan.FromDays(7305),  // For 20 years
                KeySize = 2048
            };

            X509Certificate2 newcert = gen.CreateSelfSignedCertificate(genRequest);

            if (store != null)
            {
                Logging.GetLogger().Trace("Adding new cert to given store: {0}", store.Name);
                store.Add(newcert);
            }
            else 
            {
                Logging.GetLogger().Trace("No cert store was provided. New certificate is not added");
            }
            // Binds the new certificate by host name and its SHA-1 thumbprint from GetCertHash,
            // naming the store it was added to.
            return Tools.IISUtil.SetSSLServerCert(extUrlHost, newcert.GetCertHash(), store.Name);
        }
    }
}
