using System.ComponentModel.DataAnnotations;

namespace QUANELIX.LorroRo.SharedRes.Models.REST
{
    public class RegistrationModelDTO
    {
        // stores the email of the configuration authority
        [Required(AllowEmptyStrings = false)]
        public string email { get; set; }
        /// <summary>
        /// Required on a non-nullable int always passes; a missing step binds as 0.
        /// Only 1 and 2 are handled; any other value gets 501.
        /// </summary>
        [Required]
        public int step { get; set; }
        [Required(AllowEmptyStrings = false)]
        public string ldapUrl { get; set; }
        [Required]
        public string extUrl { get; set; }
    }
}
