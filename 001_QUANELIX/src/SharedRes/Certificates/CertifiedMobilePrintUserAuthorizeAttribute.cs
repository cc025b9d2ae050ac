/*
 * Web API authorization filter that admits a request only when the current ASP.NET user carries
 * the CertSSLTPMPSUser authentication type, which BasicCertificateValidator.GetPrincipal assigns
 * for the IssuedByDalroToMobileServer usage.
 */
using System.Net.Http;
using System.Web.Http.Controllers;
using QUANELIX.SharedRes.Classes;
using System.Web.Http;

namespace QUANELIX.SharedRes.Certificates
{
    public class CertifiedMobilePrintUserAuthorizeAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            Logging.GetLogger().Trace("CertifiedMobilePrintUser AuthorizeAttribute started");
            // The base check runs first, and the checks below run whatever it decided. Each
            // failure below calls HandleUnauthorizedRequest, which sets a 401 response on the
            // action context.
            base.OnAuthorization(actionContext);
            if (System.Web.HttpContext.Current == null || System.Web.HttpContext.Current.User == null || System.Web.HttpContext.Current.User.Identity == null)
            {
                Logging.GetLogger().Error("CertifiedMobilePrintUserAuthorize failed because current user was not set properly");
                HandleUnauthorizedRequest(actionContext);
                return;
            }

            // Ordinal, case-sensitive comparison, so any other type fails, including
            // CertSSLTPNSUser.
            if (System.Web.HttpContext.Current.User.Identity.AuthenticationType != "CertSSLTPMPSUser")
            {
                Logging.GetLogger().Error("CertifiedMobilePrintUserAuthorize failed for AuthenticationType with type: incoming <{0}> and required <{1}>",
                    System.Web.HttpContext.Current.User.Identity.AuthenticationType, 
                    "CertSSLTPMPSUser");
                HandleUnauthorizedRequest(actionContext);
                return;
            }
            Logging.GetLogger().Trace("CertifiedMobilePrintUserAuthorize successful with type <{0}>", "CertSSLTPMPSUser");
        }
    }
}
