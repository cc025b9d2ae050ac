using System;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using QUANELIX.SharedRes.Classes;

namespace QUANELIX.LorroRo.Tools
{
    /// <summary>
    /// Reads and binds the server certificate of the HTTPS site.
    /// </summary>
    public static class IISUtil
    {
        // application id under which the binding is registered with HTTP.sys
        private const string AppId = "{5a3e2c56-7f0e-4a61-9d3c-2b7d8b1f4e10}";

        /// <summary>
        /// Returns the certificate that the HTTPS server at url presents, trusted or not; null when
        /// the server cannot be reached.
        /// </summary>
        public static X509Certificate2 GetSSLServerCertificate(string url)
        {
            X509Certificate2 presented = null;
            try
            {
                Uri uri = new Uri(url);
                using (TcpClient client = new TcpClient(uri.Host, uri.Port))
                using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => { presented = new X509Certificate2(certificate.GetRawCertData()); return true; }))
                {
                    ssl.AuthenticateAsClient(uri.Host);
                }
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Error("Could not read SSL server certificate of <{0}>: {1}", url, ex.Message);
            }
            return presented;
        }

        /// <summary>
        /// Binds the certificate with this hash from the LocalMachine store storeName to the HTTPS
        /// binding of host in HTTP.sys, with netsh. False when netsh fails or is missing.
        /// </summary>
        public static bool SetSSLServerCert(string host, byte[] certHash, string storeName)
        {
            string binding = "hostnameport=" + host + ":443";
            RunNetsh("http delete sslcert " + binding);
            return RunNetsh(string.Format("http add sslcert {0} certhash={1} appid={2} certstorename={3}",
                binding, BitConverter.ToString(certHash).Replace("-", ""), AppId, storeName)) == 0;
        }

        private static int RunNetsh(string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true };
                using (Process netsh = Process.Start(info))
                {
                    netsh.WaitForExit();
                    Logging.GetLogger().Trace("netsh {0} exited with {1}", arguments, netsh.ExitCode);
                    return netsh.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Error("netsh {0} failed: {1}", arguments, ex.Message);
                return -1;
            }
        }
    }
}
