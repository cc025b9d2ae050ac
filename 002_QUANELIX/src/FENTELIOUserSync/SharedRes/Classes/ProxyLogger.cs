/*
 * ILogger implementation that forwards every call to an NLog logger named after the product,
 * passing all four format arguments through unchanged, including nulls.
 */
using QUANELIX.SharedRes;
using QUANELIX.SharedRes.Classes;

namespace QUANELIX.FENTELIOUserSync.SharedRes.Classes
{
    internal class ProxyLogger : ILogger
    {
        private NLog.Logger _logger;

        public ProxyLogger(string productName)
        {
            // The name selects which NLog logger, and so which configured rules and targets,
            // receive these messages.
            _logger = NLog.LogManager.GetLogger(productName);
        }

        public void Error(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            _logger.Error(message, arg1, arg2, arg3, arg4);
        }

        public void Info(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            _logger.Info(message, arg1, arg2, arg3, arg4);
        }

        public void Trace(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            _logger.Trace(message, arg1, arg2, arg3, arg4);
        }

        public void Warn(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            _logger.Warn(message, arg1, arg2, arg3, arg4);
        }
    }
}
