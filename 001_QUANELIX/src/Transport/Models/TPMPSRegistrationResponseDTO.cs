namespace QUANELIX.Transport.Models
{
    using System.ComponentModel.DataAnnotations;
    using System.Security.Cryptography.X509Certificates;

    // This the DTO used to return the registration status and the signed registration certificate to LorroRo
    public class TPMPSRegistrationResponseDTO
    {
        // This is the flag that indicates that everything went fine and is only returned when the QUANELIX requested the TPMPS to sign a cert for it
        public const uint OkCertSigned = 0x0;
        /// <summary>
        /// Codes 0x1 to 0x5 have the same values as the same-named TPMPSRegStatus codes, so a
        /// status can be passed on unchanged.
        /// </summary>
        public const uint OkValidationSent = 0x1;
        public const uint OkAwaitingValidation = 0x2;
        public const uint OkDomainInUseValidationSent = 0x3;
        public const uint OkDomainInUseAwaitingValidation = 0x4;
        public const uint ErrDomainInUseAccessDenied = 0x5;

        // The registration status
        [Required]
        public uint status { get; set; }

        // The signed registration certificate
        [Required]
        public X509Certificate2 cert { get; set; }
    }
}
