using System.ComponentModel.DataAnnotations;

namespace QUANELIX.SharedRes.Models
{
    // This class is used as Webservice response for GetUserTokens resource. There we will only store "isValid" flags instead of Tokens.
    public class UserDeviceCATokenResponseDTO
    {
        // true if registration token is valid. In all other cases (token not found) it is set to false!
        public bool tokenValid { get; set; }
    }
}
