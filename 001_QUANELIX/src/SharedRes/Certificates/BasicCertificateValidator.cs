/*
 * Decides whether a client certificate is accepted, and turns an accepted one into a principal.
 * IsValid compares the issuer name with the CADNName setting, builds the chain, and rejects any
 * element whose status has flags outside a small tolerated set. It also requires a self-issued
 * root whose hash equals the CAHashString setting. GetPrincipal calls IsValid first, then maps one
 * of two custom enhanced key usage OIDs to the authentication type CertSSLTPMPSUser or
 * CertSSLTPNSUser, which the two authorize attributes in this namespace require.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Configuration;

using QUANELIX.SharedRes.Classes;

namespace QUANELIX.SharedRes.Certificates
{
    public class BasicCertificateValidator : IValidateCertificates
    {
        // The root is pinned by its hash below, so it need not be in the machine's trusted root store.
        // A CA without reachable revocation information is tolerated as well.
        private const X509ChainStatusFlags AcceptedChainStatus =
            X509ChainStatusFlags.UntrustedRoot |
            X509ChainStatusFlags.RevocationStatusUnknown |
            X509ChainStatusFlags.OfflineRevocation;

        /// <summary>
        /// Returns true only when the issuer, chain-status and root-hash checks all pass; each
        /// failed check logs and returns false at once.
        /// </summary>
        public bool IsValid(X509Certificate2 certificate)
        {
            try
            {
                // Both settings are read again on every call; a missing setting reads as null, so
                // the issuer or hash comparison below fails and the certificate is rejected.
                var rootCADN = WebConfigurationManager.AppSettings["CADNName"];
                var rootCAHash = WebConfigurationManager.AppSettings["CAHashString"];
                // This is an exact, case-sensitive comparison of the whole issuer string, so the
                // same name with its parts in another order or with other spacing does not match.
                if (certificate.Issuer != rootCADN)
                {
                    Logging.GetLogger().Error("Incoming connection does not have proper Issuer <{0}> (required was <{1}>", certificate.Issuer, rootCADN);
                    return false;
                }
                X509Chain chain = new X509Chain();
                // The Boolean result of Build is ignored; the decision rests on the per-element
                // status flags below, which is what lets an untrusted but hash-pinned root
                // through.
                chain.Build(certificate);
                bool rootFound = false;
                foreach (X509ChainElement element in chain.ChainElements)
                {
                    // A status is rejected when it keeps any bit after masking out
                    // AcceptedChainStatus. For example, UntrustedRoot alone masks to 0 and passes,
                    // while NotTimeValid survives the mask and fails. When nothing is rejected,
                    // FirstOrDefault returns a default struct whose Status is NoError.
                    var rejectedStatus = element.ChainElementStatus.FirstOrDefault(status => (status.Status & ~AcceptedChainStatus) != X509ChainStatusFlags.NoError);
                    if (rejectedStatus.Status != X509ChainStatusFlags.NoError)
                    {
                        Logging.GetLogger().Error("Certificate chain of incoming connection with issuer <{0}> contains an invalid element (status <{1}>)", certificate.Issuer, rejectedStatus.Status);
                        return false;
                    }
                    // The first self-issued element is taken as the root, and its SHA-1 thumbprint
                    // in hex is compared with the setting, ignoring case.
                    if (element.Certificate.Issuer == element.Certificate.Subject)
                    {
                        //we found the root element                        
                        if (!(element.Certificate.GetCertHashString().Equals(rootCAHash,StringComparison.CurrentCultureIgnoreCase)))
                        {
                            Logging.GetLogger().Error("Root element of incoming connection with issuer <{0}> has wrong CertHASH string <{2}> (required was <{1}>)", certificate.Issuer, rootCAHash, element.Certificate.GetCertHashString());
                            return false;
                        }
                        else
                        {
                            rootFound = true;
                            break;  //this breaks out or the foreach
                        }
                    }
                }
                // Reached when no element of the built chain is self-issued.
                if (!rootFound)
                {
                    Logging.GetLogger().Error("Root element of incoming connection with issuer <{0}> could not be found", certificate.Issuer);
                    return false;
                }
                //ok, all fine, otherwise we already should have been returning false
                return true;

            }
            catch 
            {
                // Any exception thrown inside the try ends up here, for example one from a null
                // certificate or from building the chain, and the method then returns false below.
                Logging.GetLogger().Error("CADNName/CAHashString not found in configuration settings");
            }

            return false;
        }

        /// <summary>
        /// Returns null for a missing or invalid certificate, and for one that carries neither of
        /// the two known usage OIDs.
        /// </summary>
        public IPrincipal GetPrincipal(X509Certificate2 certificate)
        {
            if (certificate == null || !IsValid(certificate))
            {
                Logging.GetLogger().Info("Incoming connection has empty or invalid certificate");
                return null;
            }

            try
            {
                // Only the first enhanced key usage extension is read. If there is none,
                // FirstOrDefault yields null, the property access throws, and the catch below logs
                // it. Usages are checked in stored order, so whichever known OID comes first
                // decides the type.
                foreach (var item in certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault().EnhancedKeyUsages)
                {

                    if (item.Value == Certificates.CertificateSelector.WellKnownOid.IssuedByDalroToMobileServer.Value)
                    {
                        // The identity name is the full subject string, and the role is User for
                        // both kinds of certificate.
                        return new GenericPrincipal(
                            new GenericIdentity(certificate.Subject, "CertSSLTPMPSUser"), 
                            new string[] { "User" });
                    }

                    if (item.Value == Certificates.CertificateSelector.WellKnownOid.IssuedToDalroToMobileServer.Value)
                    {
                        return new GenericPrincipal(
                            new GenericIdentity(certificate.Subject, "CertSSLTPNSUser"),
                        new string[] { "User" });
                    }
                    
                }
                Logging.GetLogger().Error("Client presented certificate without known enhanced key usages");

            }
            catch (Exception)
            {
                Logging.GetLogger().Error("Client presented certificate without enhanced key usages");
            }


            // Both the no-match path and the exception path fall through to here and return null.
            Logging.GetLogger().Error("GetPrincipal fails because of no valid extension was found");

            return null;
        }
    }

}
