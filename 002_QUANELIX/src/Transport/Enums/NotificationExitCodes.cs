/*
 * Process exit codes of the notification tool. Main casts them to int for Environment.Exit, so
 * these explicit numbers are what calling scripts see.
 */
namespace QUANELIX.Transport.Enums
{
    internal enum NotificationExitCodes
    {
        EXITCODE_NOERROR = 0,
        EXITCODE_REQUEST_FAILED = 1,
        EXITCODE_NOTIFICATION_SENT_NOERROR = 2,
        EXITCODE_NOTIFICATION_ERROR_BADREQUEST = 3,
        EXITCODE_NOTIFICATION_ERROR_UNAUTHORIZEDUSER = 4,
        EXITCODE_NOTIFICATION_ERROR_FORBIDDENACCESS = 5,
        EXITCODE_NOTIFICATION_ERROR = 6,
        EXITCODE_INVALID_EMAILADDRESS = 7,
        EXITCODE_INVALID_COMMANDLINE = 8,
        EXITCODE_CANT_CONNECT = 9
    }
}
