using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace QUANELIX.SharedRes.Certificates
{
    /// <summary>
    /// Checks a client certificate and maps it to the principal of the request.
    /// </summary>
    public interface IValidateCertificates
    {
        bool IsValid(X509Certificate2 certificate);

        IPrincipal GetPrincipal(X509Certificate2 certificate);
    }
}
