/*
 * Web API authorization filter that admits a request only when the current ASP.NET user carries
 * the CertSSLTPNSUser authentication type, which BasicCertificateValidator.GetPrincipal assigns
 * for the IssuedToDalroToMobileServer usage.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using QUANELIX.SharedRes.Classes;

namespace QUANELIX.SharedRes.Certificates
{
    public class CertifiedTPMPSAuthorizeAttribute:AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            Logging.GetLogger().Trace("CertifiedTPMPS AuthorizeAttribute started");
            base.OnAuthorization(actionContext);

            // The user is read from System.Web.HttpContext.Current rather than from the action
            // context, so this depends on the ASP.NET host having set the principal for this
            // request.
            if (System.Web.HttpContext.Current == null || System.Web.HttpContext.Current.User == null || System.Web.HttpContext.Current.User.Identity == null)
            {
                Logging.GetLogger().Error("CertifiedTPMPSAuthorizeAttribute failed because current user was not set properly");
                HandleUnauthorizedRequest(actionContext);
                return;
            }

            // Any other type, including CertSSLTPMPSUser, fails with a 401 through
            // HandleUnauthorizedRequest.
            if (System.Web.HttpContext.Current.User.Identity.AuthenticationType != "CertSSLTPNSUser")
            {
                Logging.GetLogger().Error("CertifiedTPMPSAuthorizeAttribute failed for AuthenticationType with type: incoming <{0}> and required <{1}>",
                    System.Web.HttpContext.Current.User.Identity.AuthenticationType,
                    "CertSSLTPNSUser");
                HandleUnauthorizedRequest(actionContext);
                return;
            }
            Logging.GetLogger().Trace("CertifiedTPMPS AuthorizeAttribute successful");
        }
    }
}
