/*
 * Selects certificates from an X509 store by subject CN, issuer CN, required enhanced key usages
 * and the current validity window. Callers set SubjectName, IssuerName and EnhancedKeyUsages
 * before calling MatchingCertificates, which applies the set filters lazily, evaluates them in one
 * pass and throws when nothing matches. The selector closes the store only when it opened the
 * store itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using QUANELIX.SharedRes.Classes;
using QUANELIX.SharedRes.Exceptions;

namespace QUANELIX.SharedRes.Certificates
{
    public class CertificateSelector : IDisposable
    {
        public static class WellKnownOid
        {
            /// <summary>
            /// Extension OID of the enhanced key usage extension; extensions are found by comparing
            /// against its dotted value.
            /// </summary>
            private static readonly Oid _EnhancedKeyUsage = new Oid("2.5.29.37");
            private static readonly Oid _ServerAuthOid = new Oid("1.3.6.1.5.5.7.3.1");
            private static readonly Oid _ClientAuthOid = new Oid("1.3.6.1.5.5.7.3.2");
            /// <summary>
            /// These two OIDs are matched by dotted value like the standard ones above.
            /// </summary>
            private static readonly Oid _IssuedByDalroToMobileServer = new Oid("1.3.6.1.4.1.20697.2.1");
            private static readonly Oid _IssuedToDalroToMobileServer = new Oid("1.3.6.1.4.1.20697.2.2");

            public static Oid ServerAuthentification
            {
                get { return _ServerAuthOid; }
            }
            public static Oid ClientAuthentification
            {
                get { return _ClientAuthOid; }
            }
            public static Oid IssuedByDalroToMobileServer
            {
                get { return _IssuedByDalroToMobileServer; }
            }
            public static Oid IssuedToDalroToMobileServer
            {
                get { return _IssuedToDalroToMobileServer; }
            }
            public static Oid EnhancedKeyUsage
            {
                get { return _EnhancedKeyUsage; }
            }
        }

        private bool IsForeignStore { get; set; }

        private X509Store Store { get; set; }
        public List<Oid> EnhancedKeyUsages { get; private set; }

        public string SubjectName { get; set; }
        public string IssuerName { get; set; }
        
        /// <summary>
        /// The store belongs to the caller: it is not opened here and Dispose leaves it open, so
        /// opening and closing it are left to the caller.
        /// </summary>
        public CertificateSelector(X509Store store)
        {
            Logging.GetLogger().Trace("cert selector created for : {0}", store.ToString());

            IsForeignStore = true;

            Store = store;

            this.EnhancedKeyUsages = new List<Oid>(2);
        }

        public CertificateSelector(StoreLocation location = StoreLocation.LocalMachine)
        {
            Logging.GetLogger().Trace("cert selector to be created for : {0}", location.ToString());

            IsForeignStore = false;

            // Opens the personal (My) store read-only; Dispose closes it because IsForeignStore is
            // false.
            Store = new X509Store(StoreName.My, location);
            Store.Open(OpenFlags.ReadOnly);
            
            EnhancedKeyUsages = new List<Oid>(2);
        }

        private static Func<X509Extension, bool> IsEnhancedKeyUsagePredicate = delegate(X509Extension ext)
        {
            return ext.Oid.Value == WellKnownOid.EnhancedKeyUsage.Value;
        };

        /// <summary>
        /// Never returns null in practice, because MatchingCertificates throws instead of returning
        /// an empty result.
        /// </summary>
        public X509Certificate2 FirstOrDefaultMatchingCertificate()
        {
            return MatchingCertificates().FirstOrDefault();
        }

        public IEnumerable<X509Certificate2> MatchingCertificates()
        {
            IEnumerable<X509Certificate2> cs = Store.Certificates.Cast<X509Certificate2>();

            if (SubjectName != null)
            {
                // A bare name such as "web" becomes "CN=web". The comparison is an exact,
                // case-sensitive match against the whole distinguished name, so a subject "CN=web,
                // O=x" does not match.
                string fullSubjectName = SubjectName.StartsWith("CN=")
                    ? SubjectName
                    : string.Format("CN={0}", SubjectName);
                cs = cs.Where(delegate(X509Certificate2 cert)
                {
                    return string.Equals(fullSubjectName, cert.SubjectName.Name);
                });
            }

            if (IssuerName != null)
            {
                string fullIssuerName = IssuerName.StartsWith("CN=")
                    ? IssuerName
                    : string.Format("CN={0}", IssuerName);
                cs = cs.Where(delegate(X509Certificate2 cert)
                {
                   return string.Equals(fullIssuerName, cert.IssuerName.Name);
                });
            }

            if (EnhancedKeyUsages.Any())
            {
                cs = cs.Where(OnPredicateHasExtensionWithAllEnhancedKeyUsages);
            }

            // Uses local time; NotBefore is inclusive and NotAfter exclusive.
            cs = cs.Where(delegate(X509Certificate2 cert)
            {
                return (DateTime.Now >= cert.NotBefore) && (DateTime.Now < cert.NotAfter);
            });

            // Materialises the lazy chain once, so every filter and DateTime.Now are evaluated in
            // a single pass.
            X509Certificate2[] matches = cs as X509Certificate2[] ?? cs.ToArray();
            if (!matches.Any())
            {
                throw new QuanelixException(
                    "An error occured while trying to retrieve the certificate.",
                    new KeyNotFoundException(
                        "No certificate matching the search criteria could be found (1)."));
            }

            Logging.GetLogger().Trace("found {0} matching certificates", matches.Length);
            return matches;
        }
        
        /// <summary>
        /// True if any enhanced key usage extension on the certificate lists every required OID.
        /// For example, with client auth and IssuedToDalroToMobileServer required, a certificate
        /// listing server and client auth fails.
        /// </summary>
        private bool OnPredicateHasExtensionWithAllEnhancedKeyUsages(X509Certificate2 cert)
        {
            return
                cert.Extensions.Cast<X509Extension>().Where(IsEnhancedKeyUsagePredicate)
                    .Cast<X509EnhancedKeyUsageExtension>()
                    .Any(OnPredicateHasAllEnhancedKeyUsages);
        }

        private bool OnPredicateHasAllEnhancedKeyUsages(X509EnhancedKeyUsageExtension usage)
        {
            return EnhancedKeyUsages.TrueForAll(delegate(Oid needs)
            {
                return usage.EnhancedKeyUsages.Cast<Oid>().Any(has => has.Value == needs.Value);
            });
        }

        public void Dispose()
        {
            if (!IsForeignStore)
            {
                Store.Close();
            }
        }
    }
}
