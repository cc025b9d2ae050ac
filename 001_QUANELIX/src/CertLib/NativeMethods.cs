/*
 * P/Invoke declarations for the Windows CryptoAPI: structures laid out field for field like their
 * native counterparts, plus crypt32, kernel32 and advapi32 entry points for reading certificate
 * context properties, allocating native memory, acquiring and releasing a CSP context, signing and
 * encoding a certificate, and listing installed providers. Sequential layout and member order
 * carry the native memory layout, so fields must not be reordered, added or removed. Each import
 * sets SetLastError, so a caller can read the Win32 error with Marshal.GetLastWin32Error right
 * after a call returns false.
 */
namespace CertLib
{
    using System;
    using System.Text;
    using System.Runtime.InteropServices;

    /// <summary>
    /// CryptoAPI declarations used by CertificateSigner and CertUtil, as Windows defines them.
    /// Windows only: elsewhere the calls fail when they run.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// A length and a pointer to that many bytes; the memory behind pbData is owned by whoever
        /// fills the blob.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_BIT_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
            /// <summary>
            /// Counts the unused low bits of the last byte, so a bit string of 1020 bits is 128
            /// bytes with cUnusedBits 4.
            /// </summary>
            public uint cUnusedBits;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// Object identifiers are ASCII, so the marshaler passes this as a null-terminated ANSI
            /// string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            /// <summary>
            /// Points at a native CERT_INFO that can be read with Marshal.PtrToStructure.
            /// </summary>
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            /// <summary>
            /// Validity times as Windows FILETIME values: 100-nanosecond ticks since 1601 UTC.
            /// </summary>
            public FILETIME NotBefore;
            public FILETIME NotAfter;
            public CRYPTOAPI_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPT_KEY_PROV_INFO
        {
            /// <summary>
            /// Both strings go to native code as UTF-16, matching the W form of this structure.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            /// <summary>
            /// Tells which key pair of the container belongs to the certificate, as in
            /// CryptAcquireContext's key specs.
            /// </summary>
            public uint dwKeySpec;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CERT_EXTENSIONS
        {
            public uint cExtension;
            public IntPtr rgExtension;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CERT_EXTENSION
        {
            /// <summary>
            /// A pointer rather than a string, so the caller allocates and frees the OID text for
            /// each extension in an array.
            /// </summary>
            public IntPtr pszObjId;
            /// <summary>
            /// Native BOOL is four bytes; this marshaling keeps the struct at the native size.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool fCritical;
            public CRYPTOAPI_BLOB Value;
        }

        /// <summary>
        /// Follows the usual CryptoAPI size query: a zero pvData returns the needed size in
        /// pcbData, and a second call fills the buffer.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// uBytes is an IntPtr so it takes the native SIZE_T width on both 32- and 64-bit
        /// processes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LocalAlloc(uint uFlags, IntPtr uBytes);

        /// <summary>
        /// Bound to the W entry point so the container and provider names go over as UTF-16.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        /// <summary>
        /// lpszStructType is an IntPtr because it takes either a string pointer or a predefined
        /// numeric structure type; a null pbEncoded with pcbEncoded asks only for the encoded size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CryptSignAndEncodeCertificate(IntPtr hCryptProvOrNCryptKey, uint dwKeySpec, uint dwCertEncodingType, IntPtr lpszStructType,
            IntPtr pvStructInfo, ref CRYPT_ALGORITHM_IDENTIFIER pSignatureAlgorithm, IntPtr pvHashAuxInfo, byte[] pbEncoded, ref uint pcbEncoded);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        /// <summary>
        /// pcbProvName is a size in bytes, not characters, and the StringBuilder needs that much
        /// capacity before the call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptEnumProvidersW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CryptEnumProviders(int dwIndex, IntPtr pdwReserved, int dwFlags, ref int pdwProvType, StringBuilder pszProvName, ref int pcbProvName);
    }
}
