namespace CertLib
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;

    /// <summary>
    /// Creates RSA keys in a CSP key container and self-signed certificates that carry them.
    /// </summary>
    public class CertificateGenerator
    {
        private readonly bool machineStore;

        public CertificateGenerator(bool machineStore)
            : this(machineStore, Guid.NewGuid().ToString("N"))
        {
        }

        public CertificateGenerator(bool machineStore, string keyContainerName)
        {
            this.machineStore = machineStore;
            KeyContainerName = keyContainerName;
        }

        public string KeyContainerName { get; private set; }

        /// <summary>
        /// Makes the key in request.Parameters, or else in this generator's container, and returns
        /// the certificate with its private key. Subject and issuer are request.Subject.
        /// </summary>
        public X509Certificate2 CreateSelfSignedCertificate(CertificateGenerationRequest request)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(request.KeySize, request.Parameters ?? OwnParameters());
            rsa.PersistKeyInCsp = true;
            AsymmetricCipherKeyPair keys = DotNetUtilities.GetRsaKeyPair(rsa);

            X509Name name = new X509Name(request.Subject);
            DateTime now = DateTime.UtcNow;
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(1, Guid.NewGuid().ToByteArray()));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(now);
            generator.SetNotAfter(now.Add(request.ExpirationLength));
            generator.SetPublicKey(keys.Public);
            if (request.Extensions != null)
            {
                foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in request.Extensions)
                {
                    generator.AddExtension(extension.Oid.Value, extension.Critical, Asn1Object.FromByteArray(extension.RawData));
                }
            }

            // SHA-256 with RSA unless the request names another signature algorithm OID
            string algorithm = string.IsNullOrWhiteSpace(request.SignatureAlgorithm) ? "1.2.840.113549.1.1.11" : request.SignatureAlgorithm;
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory(algorithm, keys.Private));

            // The key travels in a PKCS#12 encoded here: CopyWithPrivateKey under Mono drops a key
            // when one of its CRT values begins with a zero byte that DER leaves out (about one
            // key in a hundred).
            Pkcs12Store pfx = new Pkcs12StoreBuilder().Build();
            pfx.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                pfx.Save(stream, new char[0], new SecureRandom());
                return new X509Certificate2(stream.ToArray(), string.Empty, X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// Removes this generator's key container with its key.
        /// </summary>
        public void DeleteKeyContainer()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(OwnParameters()))
            {
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
        }

        private CspParameters OwnParameters()
        {
            CspParameters parameters = new CspParameters();
            parameters.KeyContainerName = KeyContainerName;
            parameters.Flags = machineStore ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags;
            return parameters;
        }
    }
}
