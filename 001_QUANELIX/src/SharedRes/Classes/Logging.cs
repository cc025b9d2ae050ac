/*
 * Provides one process-wide ILogger, created on first use under a lock. It is backed by NLog
 * through ProxyLogger and named after the executing assembly's product attribute. Creating it also
 * logs the product and file version once. If anything in that setup throws, the shared logger
 * becomes a DummyLogger that discards every message. ModelState writes each model-binding error
 * through that same logger.
 */
namespace QUANELIX.SharedRes.Classes
{
    using NLog;
    using System;
    using System.Linq;
    using System.Web.Http.ModelBinding;

    public static class Logging
    {
        static private object _oMonitor = new object();
        static private ILogger _logger;

        public static ILogger GetLogger()
        {
            try
            {
                lock (_oMonitor)
                {
                    // Only the first caller builds the logger. The lock keeps concurrent first
                    // calls from creating two instances and logging the version line twice.
                    if (null == _logger)
                    {
                        var attr = (System.Reflection.AssemblyProductAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyProductAttribute));

                        _logger = new ProxyLogger(attr.Product);
                        var fileVersion = (System.Reflection.AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyFileVersionAttribute));
                        _logger.Info("{0} Version: {1}", attr.Product, fileVersion.Version);
                    }

                    return _logger;
                }
            }
            catch (System.Exception)
            {
                // Any failure replaces the shared logger with the no-op one, even if a ProxyLogger
                // was already assigned before a later step threw. Later calls then return that
                // silent logger.
                _logger = new DummyLogger();
            }

            return _logger;
        }

        // This will be very useful for debugging of malformed Modelstate requests
        public static void ModelState(ModelStateDictionary modelState_)
        {
            // Flattens the dictionary into key → array of error messages. A key with three errors
            // produces three Error lines, each tagged with that key.
            var errors = modelState_.ToDictionary(
                            kvp => kvp.Key,
                            kvp => kvp.Value.Errors.Select(e => e.ErrorMessage).ToArray()
            );
            foreach (var err in errors)
            {
                foreach (var desc in err.Value)
                {
                    Logging.GetLogger().Error("    - <{0}> : <{1}>.", err.Key, desc);
                }
            }
        }
    }

    public class DummyLogger : ILogger
    {
        public void Error(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
        }

        public void Info(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
        }

        public void Trace(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
        }

        public void Warn(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
        }
    }

    class ProxyLogger : ILogger
    {
        private Logger _logger;

        public ProxyLogger(string productName)
        {
            _logger = LogManager.GetLogger(productName);
        }

        #region ILogger Members

        public void Error(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            // All four optional arguments are always forwarded as a format array, with unused ones
            // left null. Only placeholders present in the message use them.
            _logger.Error(message, new object[] { arg1, arg2, arg3, arg4 });
        }

        public void Info(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            _logger.Info(message, new object[] { arg1, arg2, arg3, arg4 });
        }

        public void Trace(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            _logger.Trace(message, new object[] { arg1, arg2, arg3, arg4 });
        }

        public void Warn(string message, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            _logger.Warn(message, new object[] { arg1, arg2, arg3, arg4 });
        }

        #endregion ILogger Members
    }
}
