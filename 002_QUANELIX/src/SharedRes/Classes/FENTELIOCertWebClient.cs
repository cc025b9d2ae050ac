/*
 * WebClient that attaches a client TLS certificate to each request. It searches the LocalMachine
 * personal store for certificates issued by SharedConstants.FentelioCaName that carry both client
 * authentication and IssuedToDalroToMobileServer usages, and it uses the first one whose private
 * key passes the checks. Any failure in this search is logged and rethrown as a QuanelixException,
 * so no request is returned without a certificate.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using QUANELIX.SharedRes.Certificates;
using QUANELIX.SharedRes.Exceptions;

namespace QUANELIX.SharedRes.Classes
{
    public class FENTELIOCertWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);

            Logging.GetLogger().Trace("webcertclient request to {0}", address);

            try
            {
                // MatchingCertificates throws when no certificate passes the filters, and the
                // catch below handles that case.
                CertificateSelector certificateSelector = new CertificateSelector(StoreLocation.LocalMachine);
                certificateSelector.IssuerName = SharedConstants.FentelioCaName;
                Logging.GetLogger().Trace("cert selector issuer: {0}", certificateSelector.IssuerName);
                certificateSelector.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.ClientAuthentification);
                Logging.GetLogger().Trace("cert selector usage: {0}", CertificateSelector.WellKnownOid.ClientAuthentification.Value);
                certificateSelector.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.IssuedToDalroToMobileServer);
                Logging.GetLogger().Trace("cert selector usage: {0}", CertificateSelector.WellKnownOid.IssuedToDalroToMobileServer.Value);

                foreach (var cert in certificateSelector.MatchingCertificates())
                {
                    // A certificate without a private key cannot prove the client's identity in
                    // the TLS handshake, so it is skipped.
                    if (!cert.HasPrivateKey)
                    {
                        Logging.GetLogger().Trace("rejecting cert <{0}> because it has not private key", cert.Subject);
                        continue;
                    }

                    try
                    {
                        var pkey = cert.PrivateKey; // must be called to check is private key is OK!
                        if (pkey == null)
                        {
                            Logging.GetLogger().Trace("rejecting cert <{0}> because it has private key set to null", cert.Subject);
                            continue;
                        }
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // The certificate is logged but still attached, because this exception
                        // does not cause it to be skipped.
                        Logging.GetLogger().Trace("got CryptographicException for private key of cert <{0}>. this is no problem... but try importing the cert properly with the MMC!", cert.Subject);
                    }

                    (request as HttpWebRequest).ClientCertificates.Add(cert);
                    Logging.GetLogger().Trace("webclient will use cert issued to {0}", cert.Subject);
                    // Only the first certificate that passes is attached from this loop.
                    break;
                }

                // Reached when every matching certificate was rejected for its private key.
                if ((request as HttpWebRequest).ClientCertificates.Count == 0)
                {
                    throw new QuanelixException(
                        "no pending certificate found.",
                        new KeyNotFoundException(
                            "No certificate matching the search criteria could be found."));
                }

                (request as HttpWebRequest).ClientCertificates.Add(certificateSelector.FirstOrDefaultMatchingCertificate());
            }
            catch (Exception ex)
            {
                // Any failure is wrapped in a QuanelixException with the full inner text. This is
                // not a WebException, so callers see it as a general error.
                string sErrMess = string.Format("Error in GetWebRequest: <{0}>", ex.ToString());
                Logging.GetLogger().Error(sErrMess);
                throw new QuanelixException(sErrMess);
            }

            return request;
        }
    }
}
