using System;
using System.Reflection;

namespace QUANELIX.SharedRes.Classes
{
    /// <summary>
    /// Hands out one shared ILogger that is created lazily under a lock, so concurrent first calls
    /// build it only once.
    /// </summary>
    public static class Logging
    {
        private static object _oMonitor = new object();
        private static ILogger _logger = null;

        public static ILogger GetLogger()
        {
            lock (_oMonitor)
            {
                if (_logger == null)
                {
                    try
                    {
                        var assembly = Assembly.GetExecutingAssembly();
                        // Reads the product name of the assembly that contains this code. If the
                        // attribute is missing, product is null and the resulting exception
                        // selects DummyLogger. The choice is then kept and never retried.
                        var product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
                        _logger = new QUANELIX.FENTELIOUserSync.SharedRes.Classes.ProxyLogger(product.Product);
                    }
                    catch (Exception)
                    {
                        _logger = new DummyLogger();
                    }
                }
                return _logger;
            }
        }
    }
}
