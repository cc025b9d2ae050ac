using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;

namespace QUANELIX.Transport.Models
{
    // This is the DTO class where the QUANELIX clients will be sending their registration certificate to TPMPS
    public class TPMPSRegistrationDTO
    {
        // no flag is set
        public const uint NoFlags = 0x0;
        // Indicates wether QUANELIX wants to force the TPMPS to send a new validation token to the device directly that requests the registration
        // or if it wants to reuse an existing one (->NoFlags)
        public const uint ForceNewVerfication = 0x1;

        /// <summary>
        /// Model validation rejects a registration that has no certificate.
        /// </summary>
        [Required] // Type of the cert field is X509Certificate2
        public X509Certificate2 cert { get; set; } // The registration certificate sent by the QUANELIX clients

        /// <summary>
        /// A bit mask tested against ForceNewVerfication. NoFlags (0) asks to reuse an existing
        /// validation token.
        /// </summary>
        public uint flags { get; set; } // Only this flag is implemented yet: ForceNewVerification
    }
}
