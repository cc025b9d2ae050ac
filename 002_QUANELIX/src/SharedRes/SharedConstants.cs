using System;
using System.Configuration;
using QUANELIX.SharedRes.Classes;

namespace QUANELIX.SharedRes
{
    /// <summary>
    /// Shared names and endpoints. FentelioUriBase is resolved once from the TPNSURL app setting and
    /// then cached.
    /// </summary>
    public class SharedConstants
    {
        public const string RoleCertifiedMobilePrintUser = "CertSSLTPMPSUser";
        public const string RoleCertifiedTPMPS = "CertSSLTPNSUser";

        public const string FentelioUriValidateToken = "isValidCAToken";
        public const string FentelioUriRegister = "register/";

        public const string TpmpsCaName = "DalroToMobilePrint Instance CA";
        public const string TpmpsKeyContainerName = "DalroToMobilePrintClientCert";
        public const string FentelioCaName = "DalroTo Notification Service CA";

        public const string DalroTo_cbeMailAddress = "DalroTo-cbeMailAddress";
        public const string DalroTo_cbRoot = "DalroTo-cbRoot";
        public const string msDS_UserAccountDisabled = "msDS-UserAccountDisabled";

        private static string _FentelioUriBase = null;
        public static string FentelioUriBase
        {
            get
            {
                if (_FentelioUriBase == null)
                {
                    // Default base, used when TPNSURL is missing or empty. The value is built in a
                    // local and published once, so another thread never sees a part-built one.
                    string uriBase = "https://api.notification-service.example/fentelio/v1/";

                    string fentelioUrlFromConfig = ConfigurationManager.AppSettings["TPNSURL"];
                    if (!string.IsNullOrEmpty(fentelioUrlFromConfig))
                    {
                        uriBase = fentelioUrlFromConfig;

                        // Ensures a trailing slash so the path suffix and request names append
                        // cleanly. Both checks ignore case.
                        if (!uriBase.EndsWith("/", true, null))
                        {
                            uriBase += "/";
                        }

                        if (!uriBase.EndsWith("fentelio/v1/", true, null))
                        {
                            uriBase += "fentelio/v1/";
                        }
                        SharedRes.Classes.Logging.GetLogger().Trace("using FENTELIO URL from web.config: {0}    actually given value was: {1}", uriBase, fentelioUrlFromConfig);
                    }
                    _FentelioUriBase = uriBase;
                }
                return _FentelioUriBase;
            }
        }
    }
}
