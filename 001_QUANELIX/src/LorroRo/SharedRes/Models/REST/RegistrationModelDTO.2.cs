using System.Net.Mail;
using System.Web;

namespace QUANELIX.LorroRo.SharedRes.Models.REST
{
    public class RegistrationModelDTO
    {
        // stores the email of the configuration authority
        public string email { get; set; }

        public string ldapUrl { get; set; }

        /// <summary>
        /// Only 1 and 2 are handled; any other value gets 501.
        /// </summary>
        public int step { get; set; }

        public string extUrl { get; set; }
    }
}
