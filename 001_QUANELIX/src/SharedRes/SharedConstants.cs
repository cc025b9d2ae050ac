namespace QUANELIX.SharedRes
{
    public class SharedConstants
    {
        public const string RoleCertifiedMobilePrintUser = "CertSSLTPMPSUser";
        public const string RoleCertifiedTPMPS = "CertSSLTPNSUser";
        /// <summary>
        /// The trailing slash lets relative paths such as FentelioUriRegister append below v1, giving
        /// ".../fentelio/v1/register/".
        /// </summary>
        public const string FentelioUriBase = "https://api.notification-service.example/fentelio/v1/";
        public const string TpmpsUriPath = "/LorroRo/v1/";
        public const string TpmpsUsersynch = "FENTELIOSyncUsers";
        public const string FentelioUriValidateToken = "isValidCAToken";
        public const string FentelioUriRegister = "register/";
        public const string TpmpsCaName = "DalroToMobilePrint Instance CA";
        public const string TpmpsKeyContainerName = "DalroToMobilePrintClientCert";
        /// <summary>
        /// FENTELIOCertWebClient matches client certificates whose issuer is this name.
        /// </summary>
        public const string FentelioCaName = "DalroTo Notification Service CA";
        public const string DalroTo_cbeMailAddress = "DalroTo-cbeMailAddress";
        public const string DalroTo_cbRoot = "DalroTo-cbRoot";
        public const string msDS_UserAccountDisabled = "msDS-UserAccountDisabled";
    }
}
