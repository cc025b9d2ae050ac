/*
 * Logging contract of a format message plus up to four optional arguments, implemented by
 * ProxyLogger (NLog) and DummyLogger (no-op).
 */
namespace QUANELIX.SharedRes.Classes
{
    public interface ILogger
    {
        void Error(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null);

        void Info(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null);

        void Trace(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null);

        void Warn(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null);
    }
}
