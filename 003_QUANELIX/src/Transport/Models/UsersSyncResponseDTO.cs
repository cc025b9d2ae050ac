/*
 * Holds the server's user-sync reply: a status matched against the three constants and the number
 * of users synced.
 */
using System.ComponentModel.DataAnnotations;

namespace QUANELIX.Transport.Models
{
    public class UsersSyncResponseDTO
    {
        public const uint NoError = 0;
        public const uint ErrUnknown = 1;
        public const uint ErrDomainNotRegistered = 2;

        [Required]
        public uint status { get; set; }

        [Required]
        public int syncedUsersCount { get; set; }
    }
}
