/*
 * Signs a certificate with a CA's private key through native CryptoAPI calls, and holds the
 * request types that feed it. SignCertificate reads the CA certificate's key-provider property and
 * opens that key container. It copies the requester certificate's CERT_INFO and gives it a fresh
 * validity window, the CA subject as issuer, a signature algorithm and optional extensions. It
 * then signs and encodes the result and returns it as a new X509Certificate2. CertUtil turns
 * managed extensions and dates into native layouts, and every native buffer is tracked so the
 * finally block can release it.
 */
namespace CertLib
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Generation settings: subject, key size, CSP parameters, lifetime, algorithm and extensions.
    /// SignCertificate takes CertificateSigningRequest instead and does not read this type.
    /// </summary>
    public class CertificateGenerationRequest
    {
        public string Subject {
            // A non-blank subject without the prefix gets "CN=" added, and the getter writes it
            // back to the field, so "server01" reads as "CN=server01" from then on. Null, empty or
            // whitespace values are returned as they are.
            get {
                if (string.IsNullOrWhiteSpace(subject)) {
                    return subject;
                } else {
                    if (!subject.StartsWith("CN=")) {
                        subject = "CN=" + subject;
                    }

                    return subject;
                }
            }
            set {
                subject = value;
            }
        }

        public int KeySize { get; set; }

        public CspParameters Parameters { get; set; }

        public TimeSpan ExpirationLength { get; set; }

        public string SignatureAlgorithm { get; set; }

        public X509ExtensionCollection Extensions { get; set; }

        private string subject;
    }

    public static class CertificateSigner
    {
        public const int AT_KEYEXCHANGE = 1;
        public const int AT_SIGNATURE = 2;

        /// <summary>
        /// Returns a new certificate issued by CACert for the request's certificate. CACert must
        /// carry key-provider information that CryptAcquireContext can open. A failing native call
        /// throws CryptographicException or Win32Exception, and the finally block still releases
        /// what was acquired.
        /// </summary>
        public static X509Certificate2 SignCertificate(CertificateSigningRequest request, X509Certificate2 CACert)
        {
            IntPtr providerHandle = IntPtr.Zero;
            IntPtr kiPtr = IntPtr.Zero;
            IntPtr CertInfoPtr = IntPtr.Zero;
            List<IntPtr> extensionMemory = null;

            // Marks the following try/finally as a constrained execution region, which prepares
            // the finally block ahead of time so the native cleanup in it can run.
            RuntimeHelpers.PrepareConstrainedRegions();

            try
            {
                // Retreive CA certificate Provider Handle
                NativeMethods.CERT_CONTEXT caCont = (NativeMethods.CERT_CONTEXT)Marshal.PtrToStructure(CACert.Handle, typeof(NativeMethods.CERT_CONTEXT));
                NativeMethods.CERT_INFO caInfo = (NativeMethods.CERT_INFO)Marshal.PtrToStructure(caCont.pCertInfo, typeof(NativeMethods.CERT_INFO));

                uint iSize = 0;
                // Size query: with kiPtr still zero, this call only reports the byte count needed
                // for the property into iSize. The next call fills a buffer of that size.
                if (!NativeMethods.CertGetCertificateContextProperty(CACert.Handle, 2, kiPtr, ref iSize))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                kiPtr = NativeMethods.LocalAlloc(0, new IntPtr(iSize));

                if (!NativeMethods.CertGetCertificateContextProperty(CACert.Handle, 2, kiPtr, ref iSize))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                // Container name, provider name, provider type and flags from this structure
                // select the CA's private key for signing.
                NativeMethods.CRYPT_KEY_PROV_INFO kprovInfo = (NativeMethods.CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(kiPtr, typeof(NativeMethods.CRYPT_KEY_PROV_INFO));

                // On success providerHandle is non-zero, which is what the finally block checks
                // before releasing the context.
                if (!NativeMethods.CryptAcquireContext(ref providerHandle, kprovInfo.pwszContainerName, kprovInfo.pwszProvName, kprovInfo.dwProvType, kprovInfo.dwFlags))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // PtrToStructure copies the native CERT_INFO into a managed struct, so the edits
                // below change only this copy. The copy is marshalled again into CertInfoPtr.
                NativeMethods.CERT_CONTEXT certCont = (NativeMethods.CERT_CONTEXT)Marshal.PtrToStructure(request.Certificate.Handle, typeof(NativeMethods.CERT_CONTEXT));
                NativeMethods.CERT_INFO certInfoStart = (NativeMethods.CERT_INFO)Marshal.PtrToStructure(certCont.pCertInfo, typeof(NativeMethods.CERT_INFO));

                // A blank or null SignatureAlgorithm falls back to the fixed OID string. Any other
                // value is passed through as the OID without checks.
                NativeMethods.CRYPT_ALGORITHM_IDENTIFIER algoID = new NativeMethods.CRYPT_ALGORITHM_IDENTIFIER { pszObjId = string.IsNullOrWhiteSpace(request.SignatureAlgorithm) ? "1.2.840.113549.1.1.11" : request.SignatureAlgorithm };

                // The certificate is valid from one hour before now. With ExpirationLength of 30
                // days, signing at 12:00 UTC gives NotBefore 11:00 UTC and NotAfter 30 days after
                // 12:00 UTC.
                certInfoStart.NotBefore = CertUtil.FileTimeFromDateTime(DateTime.UtcNow.AddHours(-1));
                certInfoStart.NotAfter = CertUtil.FileTimeFromDateTime(DateTime.UtcNow.Add(request.ExpirationLength));

                if (request.Extensions != null)
                {
                    // Element 0 is the CERT_EXTENSIONS block and element 1 the extension array
                    // that rgExtension points to; the finally block frees them all.
                    extensionMemory = CertUtil.ConvertExtensions(request.Extensions);
                    // For an empty collection ConvertExtensions returns a single zero entry. The
                    // count check then leaves rgExtension zero, to match cExtension set to 0.
                    IntPtr extensionsPtr = extensionMemory.Count > 1 ? extensionMemory[1] : IntPtr.Zero;

                    certInfoStart.cExtension = (uint)request.Extensions.Count;
                    certInfoStart.rgExtension = extensionsPtr;
                }

                certInfoStart.SignatureAlgorithm = algoID;
                // The issuer is the CA's subject name blob, so the new certificate chains to
                // CACert.
                certInfoStart.Issuer = caInfo.Subject;

                // Unmanaged copy of the edited CERT_INFO, which the signing calls read. It is
                // freed in the finally block.
                CertInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.CERT_INFO)));
                Marshal.StructureToPtr(certInfoStart, CertInfoPtr, false);

                byte[] encoded = null;
                uint encodedlen = 0;

                // Same two-call pattern: with encoded null, this call only sets encodedlen to the
                // size the signed DER certificate needs.
                if (!NativeMethods.CryptSignAndEncodeCertificate(
                                providerHandle,
                                (uint)request.KeySpecification,
                                1,
                                (IntPtr)2,
                                CertInfoPtr,
                                ref algoID,
                                IntPtr.Zero,
                                encoded,
                                ref encodedlen
                ))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                encoded = new byte[encodedlen];

                if (!NativeMethods.CryptSignAndEncodeCertificate(
                                providerHandle,
                                (uint)request.KeySpecification,
                                1,
                                (IntPtr)2,
                                CertInfoPtr,
                                ref algoID,
                                IntPtr.Zero,
                                encoded,
                                ref encodedlen
                ))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The buffer holds the signed, encoded certificate, which is parsed into the
                // returned object.
                return new X509Certificate2(encoded);
            }
            finally
            {
                // Each resource is released only if it was acquired, so an exception at any
                // earlier step still reaches this cleanup without touching zero handles.
                if (providerHandle != IntPtr.Zero)
                {
                    NativeMethods.CryptReleaseContext(providerHandle, 0);
                }

                if (kiPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(kiPtr);
                }

                if (CertInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(CertInfoPtr);
                }

                if (extensionMemory != null)
                {
                    foreach (IntPtr mem in extensionMemory)
                    {
                        Marshal.FreeHGlobal(mem);
                    }
                }
            }
        }
    }

    public class CertificateSigningRequest
    {
        public X509Certificate2 Certificate { get; set; }

        public TimeSpan ExpirationLength { get; set; }

        public string SignatureAlgorithm { get; set; }

        public int KeySpecification { get; set; }

        public X509ExtensionCollection Extensions { get; set; }
    }

    static class CertUtil
    {
        /// <summary>
        /// Lays out extensions as native CERT_EXTENSION records and returns every unmanaged block
        /// it allocated. Index 0 is the CERT_EXTENSIONS header and index 1 is the record array,
        /// followed by an OID string and a data buffer per extension. With two extensions the list
        /// holds 2 + 2×2 = 6 pointers, all of which the caller must free.
        /// </summary>
        internal static unsafe List<IntPtr> ConvertExtensions(X509ExtensionCollection extensions)
        {
            List<IntPtr> allMem = new List<IntPtr>();

            int nByteLength = Marshal.SizeOf(typeof(NativeMethods.CERT_EXTENSION));

            // Null or empty input allocates nothing and returns one zero pointer. Callers
            // therefore see a count of 1 and no array at index 1.
            if (extensions == null || extensions.Count == 0)
            {
                allMem.Add(IntPtr.Zero);
                return allMem;
            }

            NativeMethods.CERT_EXTENSIONS extensionsStruct = new NativeMethods.CERT_EXTENSIONS();
            IntPtr extensionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.CERT_EXTENSIONS)));
            allMem.Add(extensionsPtr);
            extensionsStruct.cExtension = (uint)extensions.Count;
            extensionsStruct.rgExtension = Marshal.AllocHGlobal(nByteLength * extensions.Count);
            allMem.Add(extensionsStruct.rgExtension);
            Marshal.StructureToPtr(extensionsStruct, extensionsPtr, false);

            NativeMethods.CERT_EXTENSION ext = new NativeMethods.CERT_EXTENSION();
            // Write cursor into the record array. Each extension is marshalled at the cursor,
            // which then moves by one record size, so record n starts at n × nByteLength.
            byte* pOID = (byte*)extensionsStruct.rgExtension.ToPointer();
            foreach (X509Extension asnExt in extensions)
            {
                ext.pszObjId = Marshal.StringToHGlobalAnsi(asnExt.Oid.Value);
                allMem.Add(ext.pszObjId);
                ext.fCritical = asnExt.Critical;

                byte[] rawData = asnExt.RawData;
                ext.Value = new NativeMethods.CRYPTOAPI_BLOB();
                ext.Value.cbData = (uint)rawData.Length;
                ext.Value.pbData = Marshal.AllocHGlobal(rawData.Length);
                Marshal.Copy(rawData, 0, ext.Value.pbData, rawData.Length);
                allMem.Add(ext.Value.pbData);

                Marshal.StructureToPtr(ext, new IntPtr(pOID), false);
                pOID += nByteLength;
            }
            return allMem;
        }

        /// <summary>
        /// Maps each CSP name to its provider type by enumerating providers. For each index, a
        /// first call with a null buffer gets the name length and a second call fills the name. The
        /// loop stops when the size query fails, which ends the enumeration. Dictionary.Add throws
        /// if a name appears twice.
        /// </summary>
        internal static Dictionary<string, int> ReadAllProviders()
        {
            var ret = new Dictionary<string, int>();

            const int PROV_RSA_FULL = 1;

            int index = 0;
            StringBuilder name;
            int pdwProvType = PROV_RSA_FULL;
            int pcbProvName = 0;

            while (NativeMethods.CryptEnumProviders(index, IntPtr.Zero, 0, ref pdwProvType, null, ref pcbProvName))
            {
                name = new StringBuilder(pcbProvName);
                if (NativeMethods.CryptEnumProviders(index++, IntPtr.Zero, 0, ref pdwProvType, name, ref pcbProvName))
                {
                    ret.Add(name.ToString(), pdwProvType);
                }
            }

            return ret;
        }

        /// <summary>
        /// ToFileTime gives 100-nanosecond ticks since 1601 UTC, and the 64 bits are split across
        /// the two FILETIME halves. For 0x01D0000080000000 the high part is 0x01D00000 and the low
        /// part is 0x80000000, whose bit pattern survives the cast to int even though it reads as
        /// negative.
        /// </summary>
        internal static FILETIME FileTimeFromDateTime(DateTime date)
        {
            ulong lFileTime = (ulong)date.ToFileTime();

            FILETIME fileTime = new FILETIME
            {
                dwHighDateTime = (int)(lFileTime >> 32),
                dwLowDateTime = (int)(lFileTime),
            };

            return fileTime;
        }
    }
}
