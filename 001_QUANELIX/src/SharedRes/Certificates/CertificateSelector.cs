using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QUANELIX.SharedRes.Classes;
using NLog;
using QUANELIX.SharedRes.Exceptions;

namespace QUANELIX.SharedRes.Certificates
{
    /// <summary>
    /// <see cref="CertificateSelector"/> retrieves X509Certificate2 objects from the Local
    /// certificate store.
    /// </summary>
    /// <example>
    /// The following example retrieves a valid, non expired server authentication certificate test.domain.tld from
    /// the local certificate store.
    /// 
    /// using (var selector = new CertificateSelector { SubjectName = "test.domain.tld" })
    /// {
    ///     selector.EnhancedKeyUsages.Add(CertificateSelector.WellKnownOid.ServerAuthentification);
    ///     var certificate = selector.FirstOrDefaultMatchingCertificate();
    /// }
    /// </example>
    /// <remarks><see cref="CertificateSelector"/> is intended for preparing
    /// a single list of criterias to be evaluated.</remarks>
    public class CertificateSelector : IDisposable
    {
        /// <summary>
        /// Internal lookup table for Oids commonly used when handling certificates in a X509ExtensionCollection.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible"), SuppressMessage("Microsoft.Design", "CA1719"), SuppressMessage("Microsoft.Design", "CA1725")]
        public static class WellKnownOid
        {
            /// <summary>
            /// Oid of the extended key usage extension ( http://tools.ietf.org/html/rfc5280#section-4.2.1.12 )
            /// </summary>
            private static readonly Oid _EnhancedKeyUsage = new Oid("2.5.29.37");
            private static readonly Oid _ServerAuthOid = new Oid("1.3.6.1.5.5.7.3.1");       // from http://oid-info.com/get/1.3.6.1.5.5.7.3.1
            private static readonly Oid _ClientAuthOid = new Oid("1.3.6.1.5.5.7.3.2");       // from http://oid-info.com/get/1.3.6.1.5.5.7.3.2 
            private static readonly Oid _IssuedByDalroToMobileServer = new Oid("1.3.6.1.4.1.20697.2.1");
            private static readonly Oid _IssuedToDalroToMobileServer = new Oid("1.3.6.1.4.1.20697.2.2");

            public static Oid ServerAuthentification
            {
                get
                {
                    return _ServerAuthOid;
                }
            
            }
            public static Oid ClientAuthentification
            {
                get
                {
                    return _ClientAuthOid;
                }

            }
            public static Oid IssuedByDalroToMobileServer
            {
                get
                {
                    return _IssuedByDalroToMobileServer;
                }

            }
            public static Oid IssuedToDalroToMobileServer
            {
                get
                {
                    return _IssuedToDalroToMobileServer;
                }

            }
            public static Oid EnhancedKeyUsage
            {
                get
                {
                    return _EnhancedKeyUsage;
                }

            }

        }


        /// <summary>
        /// Opens the Personal store read-only and owns it, so Dispose closes it.
        /// </summary>
        public CertificateSelector(StoreLocation location = StoreLocation.LocalMachine)
        {
            Logging.GetLogger().Trace("cert selector to be created for : {0}", location.ToString());
            IsForeignStore = false;
            Store = new X509Store(StoreName.My, location);
            Store.Open(OpenFlags.ReadOnly);

            // An empty list means no key usage filter is applied.
            EnhancedKeyUsages = new List<Oid>(2);
         }

        //we don't open Store here, as we got this from outside and we don't know what mode it is in
        public CertificateSelector(X509Store store)
        {
            Logging.GetLogger().Trace("cert selector created for : {0}", store.ToString());
            IsForeignStore = true;
            Store = store;
            EnhancedKeyUsages = new List<Oid>(2);
         
        }


        /// <summary>
        ///     <para>Restricts the result to certificates issued to a specific domain.</para>
        /// </summary>
        public String SubjectName { get; set; }


        /// <summary>
        ///     Restricts the result to certificates issued by a specific domain.
        /// </summary>
        public String IssuerName { get; set; }

        /// <summary>
        ///     Restricts the result to a certificate with specific enhanced key usages.
        /// </summary>
        public List<Oid> EnhancedKeyUsages { get; private set; }


        /// <summary>
        /// Only a store this selector opened is closed.
        /// </summary>
        public void Dispose()
        {
            if (!IsForeignStore)
            {
                Store.Close();
            }
        }

        /// <summary>
        ///     Get first matching certificate.
        /// </summary>
        /// <returns>Throws a QuanelixException if no certificate matches.</returns>
        public X509Certificate2 FirstOrDefaultMatchingCertificate()
        {
            return MatchingCertificates().FirstOrDefault();
        }

        /// <summary>
        ///     Enumerate all matching certificates
        /// </summary>
        /// <returns></returns>
        public IEnumerable<X509Certificate2> MatchingCertificates()
        {
            // A filter is applied only when its criterion is non-null. Every criterion set must be
            // met.
            IEnumerable<X509Certificate2> selection = Store.Certificates.Cast<X509Certificate2>();

            if (null != SubjectName)
            {
                // Names lacking the "CN=" prefix get it added, for example "test.domain.tld"
                // becomes "CN=test.domain.tld". The comparison is exact and case-sensitive against
                // the full distinguished name, so subjects with further components such as "O=" do
                // not match.
                var fullSubjectName = SubjectName.StartsWith("CN=") ? SubjectName : string.Format("CN={0}", SubjectName);
                selection = selection.Where(cert => string.Equals(fullSubjectName, cert.SubjectName.Name));
            }
            if (null != IssuerName)
            {
                var fullIssuerName = IssuerName.StartsWith("CN=") ? IssuerName : string.Format("CN={0}", IssuerName);
                selection = selection.Where(cert => string.Equals(fullIssuerName, cert.IssuerName.Name));
            }
            if (EnhancedKeyUsages.Any())
            {
                selection = selection.Where(OnPredicateHasExtensionWithAllEnhancedKeyUsages);
            }
            
            //Regardless of other criteria, this certificate had better still be valid.
            selection = selection.Where(cert => DateTime.Now >= cert.NotBefore && DateTime.Now < cert.NotAfter);

            // The query is materialized once, so the empty check and the count do not evaluate the
            // filters twice.
            var result = ((selection as X509Certificate2[]) ?? selection.ToArray());
            if (!result.Any())
                throw new QuanelixException("An error occured while trying to retrieve the certificate.", new KeyNotFoundException("No certificate matching the search criteria could be found (1)."));

            Logging.GetLogger().Trace("found {0} matching certificates", result.Length);

            return result;
        }

        private bool IsForeignStore { get; set; }
        private X509Store Store { get; set; }

        /// <summary>
        /// True when any key usage extension on the certificate lists every required usage. A
        /// certificate with no such extension is excluded.
        /// </summary>
        private bool OnPredicateHasExtensionWithAllEnhancedKeyUsages(X509Certificate2 cert)
        {
            return cert.Extensions
              .Cast<X509Extension>()
              .Where(ext => ext.Oid.Value == WellKnownOid.EnhancedKeyUsage.Value)
              .Cast<X509EnhancedKeyUsageExtension>()
              .Any(OnPredicateHasAllEnhancedKeyUsages);
        }

        private bool OnPredicateHasAllEnhancedKeyUsages(X509EnhancedKeyUsageExtension usage)
        {
            return EnhancedKeyUsages.TrueForAll(needs => usage
                                                           .EnhancedKeyUsages
                                                           .Cast<Oid>()
                                                           .Any(has => has.Value == needs.Value)
                                                           );
        }
    }
}
