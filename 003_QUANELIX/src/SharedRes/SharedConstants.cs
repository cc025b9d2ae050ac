/*
 * Gathers string constants shared between projects: role names, service URI parts, certificate
 * authority and key container names, and directory attribute names.
 */
namespace QUANELIX.SharedRes
{
    public class SharedConstants
    {
        public const string RoleCertifiedMobilePrintUser = "CertSSLTPMPSUser";
        public const string RoleCertifiedTPMPS = "CertSSLTPNSUser";

        public const string FentelioUriBase = "https://api.notification-service.example/fentelio/v1/";
        /// <summary>
        /// TpmpsUriPath followed by TpmpsUsersynch forms "/LorroRo/v1/FENTELIOSyncUsers", the same
        /// path the sync client writes inline.
        /// </summary>
        public const string TpmpsUriPath = "/LorroRo/v1/";

        public const string TpmpsUsersynch = "FENTELIOSyncUsers";

        /// <summary>
        /// FentelioUriBase ends in a slash, so these segments can be appended without adding a
        /// separator.
        /// </summary>
        public const string FentelioUriValidateToken = "isValidCAToken";
        public const string FentelioUriRegister = "register/";

        public const string TpmpsCaName = "DalroToMobilePrint Instance CA";
        public const string TpmpsKeyContainerName = "DalroToMobilePrintClientCert";

        public const string FentelioCaName = "DalroTo Notification Service CA";

        public const string DalroTo_cbeMailAddress = "DalroTo-cbeMailAddress";
        public const string DalroTo_cbRoot = "DalroTo-cbRoot";

        public const string msDS_UserAccountDisabled = "msDS-UserAccountDisabled";
    }
}
