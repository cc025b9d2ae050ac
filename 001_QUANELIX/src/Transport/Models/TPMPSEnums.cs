namespace QUANELIX.Transport.Models
{
    /// <summary>
    /// Registration results, valued like the codes of TPMPSRegistrationResponseDTO and TPMPSRegStatus.
    /// </summary>
    public enum TPMPSRegResult : uint
    {
        OkCertSigned = 0x0,
        OkValidationSent = 0x1,
        OkAwaitingValidation = 0x2,
        OkDomainInUseValidationSent = 0x3,
        OkDomainInUseAwaitingValidation = 0x4,
        ErrDomainInUseAccessDenied = 0x5,
        ErrUnexpected = 0x7,
        ErrKeyPairGenerationFailed = 0x8
    }

    /// <summary>
    /// Flags of TPMPSRegistrationDTO; IsNewCert is TPMPSRegistrationDTO.ForceNewVerfication.
    /// </summary>
    public enum TPMPSRegFlags : uint
    {
        None = 0x0,
        IsNewCert = 0x1
    }

    /// <summary>
    /// Users sync results, valued like UsersSyncResponseDTO.
    /// </summary>
    public enum TPMPSUsersSyncRes : uint
    {
        OkUsersSynced = 0x0
    }
}
