/*
 * Hands out one shared NLog logger, created on first use under a lock and named after the
 * executing assembly's product attribute.
 */
using System;
using System.Reflection;
using NLog;

namespace QUANELIX.SharedRes.Classes
{
    public class Logging
    {
        private static object _oMonitor = new object();
        private static Logger _oLogger;

        public static Logger GetLogger()
        {
            lock (_oMonitor)
            {
                // The check runs inside the lock, so concurrent first calls create only one
                // logger.
                if (null == _oLogger)
                {
                    var attr = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
                    _oLogger = LogManager.GetLogger(attr.Product);
                }
                return _oLogger;
            }
        }
    }
}
