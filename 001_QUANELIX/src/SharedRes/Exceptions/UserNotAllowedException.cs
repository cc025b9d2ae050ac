namespace QUANELIX.SharedRes.Exceptions
{
    /// <summary>
    /// Derives from QuanelixException, so handlers for that base also catch it.
    /// </summary>
    public class UserNotAllowedException : QuanelixException
    {
        public UserNotAllowedException(string message)
            : base(message)
        {
        }
    }
}
