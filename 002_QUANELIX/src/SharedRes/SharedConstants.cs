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
                    // Default base, used when TPNSURL is missing or empty.
                    _FentelioUriBase = "https://api.notification-service.example/fentelio/v1/";

                    string fentelioUrlFromConfig = ConfigurationManager.AppSettings["TPNSURL"];
                    if (!string.IsNullOrEmpty(fentelioUrlFromConfig))
                    {
                        _FentelioUriBase = fentelioUrlFromConfig;

                        // Ensures a trailing slash so the path suffix and request names append
                        // cleanly. Both checks ignore case.
                        if (!_FentelioUriBase.EndsWith("/", true, null))
                        {
                            _FentelioUriBase += "/";
                        }

                        if (!_FentelioUriBase.EndsWith("fentelio/v1/", true, null))
                        {
                            _FentelioUriBase += "fentelio/v1/";
                        }
                        SharedRes.Classes.Logging.GetLogger().Trace("using FENTELIO URL from web.config: {0}    actually given value was: {1}", _FentelioUriBase, fentelioUrlFromConfig);
                    }
                }
                return _FentelioUriBase;
            }
        }
    }
}
