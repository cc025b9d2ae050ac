using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;

namespace QUANELIX.Transport.Models
{
    // This class represents a user obbject from sender to server (QUANELIX->TPMPS)
    public class UserDTO
    {
        /// <summary>
        /// The only constructor, so every UserDTO is created with an email.
        /// </summary>
        public UserDTO(string _email)
        {
            this.email = _email;
        }

        // The mailAddress of the user, used for local user account validation
        [Required]
        public string email { get; set; }
    }

    // This class represents a DTO that contains a list of users to be synced within TPMPS
    public class UsersSyncDTO
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can add users without a null check.
        /// </summary>
        public UsersSyncDTO()
        {
            usersList = new List<UserDTO>();
        }

        // The address of the server
        [Required]
        public string serverAddress { get; set; }

        // the users list
        [Required]
        public virtual List<UserDTO> usersList { get; set; }

        // the Server cert, needed for the CAToken request in the sync procedure,
        public X509Certificate2 serverCert { get; set; }
    }
}
