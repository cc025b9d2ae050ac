/*
 * Supplies a WebClient whose requests present a client certificate from the LocalMachine store.
 * The certificate must be issued by FentelioCaName and match two enhanced key usages, and
 * optionally a subject name from the TPMPSClientCert app setting. Candidates without a readable
 * private key are skipped, and the first usable one is attached. When none is found, or any step
 * fails, the request is not returned and a QuanelixException is thrown instead.
 */
namespace QUANELIX.SharedRes.Classes
{
    using System;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Web.Configuration;
    using QUANELIX.SharedRes.Certificates;
    using QUANELIX.SharedRes.Exceptions;

    /// <summary>
    /// A WebClient that attaches a LocalMachine client certificate issued by FentelioCaName to each
    /// request.
    /// </summary>
    public class FENTELIOCertWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            Logging.GetLogger().Trace("webcertclient request to {0}", address);

            try
            {
                // A new selector is built for every request, so store contents and the config
                // value are read again each time.
                CertificateSelector certSelector_ = new CertificateSelector(StoreLocation.LocalMachine);
                certSelector_.IssuerName = SharedConstants.FentelioCaName;
                Logging.GetLogger().Trace("client cert selector issuer: {0}", certSelector_.IssuerName);

                // get subject name from web config
                string sSubjectName = WebConfigurationManager.AppSettings["TPMPSClientCert"];
                // A missing or empty setting leaves the subject unfiltered, and any certificate
                // matching issuer and usages qualifies.
                if (sSubjectName != null && sSubjectName != "")
                {
                    Logging.GetLogger().Trace("client cert name: {0}", sSubjectName);
                    certSelector_.SubjectName = sSubjectName;
                }

                // search for ssl authentification
                certSelector_.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.ClientAuthentification);

                // search for TP Mobile Server
                certSelector_.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.IssuedToDalroToMobileServer);

                // get list of matching certs manually (ClientCertificates.Add will crash if the private key is not accessible by this process)
                foreach (X509Certificate2 matchingCert in certSelector_.MatchingCertificates())
                {
                    // Reading PrivateKey can throw CryptographicException when this process lacks
                    // access to the key. Such a certificate is logged and skipped rather than
                    // failing the whole request.
                    try
                    {
                        if (!matchingCert.HasPrivateKey || matchingCert.PrivateKey == null)
                        {
                            Logging.GetLogger().Trace("rejecting cert <{0}> because it has no accessible private key", matchingCert.Subject);
                            continue;
                        }
                    }
                    catch (CryptographicException e_)
                    {
                        Logging.GetLogger().Error("testing private key of cert <{0}>. Check the ACL of the certificate! exception: {1}", matchingCert.Subject, e_.ToString());
                        continue;
                    }
                    (request as HttpWebRequest).ClientCertificates.Add(matchingCert);
                    Logging.GetLogger().Trace("webclient will use cert issued to {0}", matchingCert.Subject);
                    // Stops after the first accepted certificate, so at most one is attached, in
                    // the order MatchingCertificates returns them.
                    break;
                }

                // Zero attached certificates means every candidate was rejected or none matched.
                if ((request as HttpWebRequest).ClientCertificates.Count == 0)
                {
                    throw new QuanelixException("no pending certificate found.", new System.Collections.Generic.KeyNotFoundException("No certificate matching the search criteria could be found."));
                }
            }
            catch (Exception ex_)
            {
                // Every failure, including the no-certificate case, is rethrown as QuanelixException.
                // The original exception survives only as text in the message.
                string message = string.Format("Error in GetWebRequest: <{0}>", ex_.ToString());
                Logging.GetLogger().Error(message);
                throw new QuanelixException(message);
            }

            return request;
        }
    }

    public class UserProperties
    {
        public string JobPath { get; set; }

        public string Sid { get; set; }
    }
}
