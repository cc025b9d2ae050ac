using System.ComponentModel.DataAnnotations;

namespace QUANELIX.Transport.Models
{
    // A sync response DTO. Implements current sync status (NoError, ErrUnknown, ErrDomainNotRegistered) and the count of synced users
    public class UsersSyncResponseDTO
    {
        // no error occurred
        public const uint NoError = 0x0;
        // something unexpected went wrong in the process
        public const uint ErrUnknown = 0x1;
        // the domain of the QUANELIX is not registered
        public const uint ErrDomainNotRegistered = 0x2;

        // The current status of the TPMPS sync "service"
        [Required]
        public uint status { get; set; }

        // how many users are we syncing right now?
        [Required]
        public int syncedUsersCount { get; set; }
    }
}
