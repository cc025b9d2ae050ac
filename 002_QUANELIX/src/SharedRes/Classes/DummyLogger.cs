/*
 * ILogger that discards every message. Logging falls back to it when the NLog-backed logger cannot
 * be built, so logging calls still succeed and do nothing.
 */
namespace QUANELIX.SharedRes.Classes
{
    public class DummyLogger : ILogger
    {
        public void Error(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            // no log!
        }

        public void Info(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            // no log!
        }

        public void Trace(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            // no log!
        }

        public void Warn(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            // no log!
        }
    }
}
