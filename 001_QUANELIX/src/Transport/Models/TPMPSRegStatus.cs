namespace QUANELIX.Transport.Models
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Registration result reported to QUANELIX. The user interface picks its help text from Result,
    /// using the codes below.
    /// </summary>
    public class TPMPSRegStatus
    {
        // On QUANELIX side QUANELIX userInterface displays specific help information depending on registration status
        // 0 = success -> everithing is fine
        // 1 = OK->ValidationSent, QUANELIX requested a new validation
        // 2 = OK->AwaitingValidation (If validation not forced, QUANELIX awaits email verification for its DeviceID)
        // 3 = OK -> Link to domain account validation sent to domain account holder
        // 4 = OK -> Awaiting domain account validation
        // 5 = Error -> Domain already in use error (Account holder blocked registration for this domain)
        // 6 = QUANELIX tried to access protected certificate without verifying it
        // 7 = Unknown Error

        public const uint OkRegistrationSuccess = 0x0;
        /// <summary>
        /// Codes 0x1 to 0x5 match TPMPSRegistrationResponseDTO.
        /// </summary>
        public const uint OkValidationSent = 0x1;
        public const uint OkAwaitingValidation = 0x2;
        public const uint OkDomainInUseValidationSent = 0x3;
        public const uint OkDomainInUseAwaitingValidation = 0x4;
        public const uint ErrDomainInUseAccessDenied = 0x5;
        public const uint ErrMustValidateBefore = 0x6;
        public const uint ErrUnknown = 0x7;
        /// <summary>
        /// uint.MaxValue marks a result not yet set. It cannot collide with codes 0 to 7.
        /// </summary>
        public const uint Uninitialized = 0xffffffff;

        [Required]
        public uint Result { get; set; }

        // MachineSID for identification purposes of the LorroRo client
        public string MachineSID { get; set; }
    }
}
