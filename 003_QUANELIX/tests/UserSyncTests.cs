using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QUANELIX.Tests
{
    /// <summary>
    /// FENTELIOUserSync run as a process against the started LorroRo, directory and FENTELIO stand-in.
    /// </summary>
    public class UserSyncTests
    {
        static readonly string Program = Path.Combine(Host.Root, "003_QUANELIX/src/FENTELIOUserSync/bin/Debug/net48/FENTELIOUserSync.exe");

        static Tuple<int, string> Sync(string arguments = "https://localhost:8443/")
        {
            var result = Host.Exec("mono", Program + " " + arguments);
            // a sync that saved LastSync restarts LorroRo
            Host.WaitForApp();
            return result;
        }

        [Fact]
        public void PushesTheDirectoryUsersOnlyWhenTheSyncTimeChanged()
        {
            Host.TouchSyncTime();
            var pushed = Sync();
            Assert.Equal(0, pushed.Item1);
            // alice, bob and dave have both flags and an email; eve has no email and is skipped
            Assert.Contains("Success: 3 users synced", pushed.Item2);
            string state = File.ReadAllText(Path.Combine(Host.Run, "fentelio/state.json"));
            Assert.Contains("\"alice@dalroto.example\",\n      \"bob@dalroto.example\",\n      \"dave@dalroto.example\"\n    ]", state);
            Assert.Contains("<add key=\"LastSync\" value=\"", File.ReadAllText(Path.Combine(Host.Run, "www/LorroRo/Web.config")));

            // A second run with the sync time unchanged pushes no one and still exits 0.
            var unchanged = Sync();
            Assert.Equal(0, unchanged.Item1);
            Assert.Contains("Success: 0 users synced", unchanged.Item2);
        }

        [Fact]
        public void FailsForAServerThatIsNotRegistered()
        {
            Host.Exec("dotnet", Path.Combine(Host.Root, "stubs/fentelio/bin/Debug/net10.0/Fentelio.dll") + " unregister " + Path.Combine(Host.Run, "fentelio") + " dalroto.example");
            try
            {
                Host.TouchSyncTime();
                Assert.Equal(4, Sync().Item1);
            }
            finally
            {
                Host.Stub("server-cert.sh");
            }
        }

        [Fact]
        public void FailsWithoutArgumentOrWithLorroRoStopped()
        {
            // No argument gives exit code 8.
            Assert.Equal(8, Host.Exec("mono", Program).Item1);
            string nginx = "-c " + Path.Combine(Host.Run, "nginx.conf");
            // Stops nginx with the run folder's config, which takes LorroRo away. The call then
            // exits 4, the same code as for an unregistered server.
            Host.Exec("nginx", nginx + " -s stop");
            System.Threading.Thread.Sleep(1000);
            try
            {
                Assert.Equal(4, Host.Exec("mono", Program + " https://localhost:8443/").Item1);
            }
            finally
            {
                Assert.Equal(0, Host.Exec("nginx", nginx).Item1);
            }
        }

        [Fact]
        public void RefusesAServerWhoseCertificateIsNotTrusted()
        {
            string dir = Path.Combine(Host.Run, "untrusted");
            Directory.CreateDirectory(dir);
            // A one-day self-signed certificate for CN=localhost, served by openssl s_server on
            // 8444; the program must refuse it with exit 4 and "Request failed".
            Assert.Equal(0, Host.Exec("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout " + dir + "/key.pem -out " + dir + "/cert.pem").Item1);
            using (Process server = Process.Start(new ProcessStartInfo("openssl", "s_server -quiet -www -accept 127.0.0.1:8444 -cert " + dir + "/cert.pem -key " + dir + "/key.pem") { UseShellExecute = false }))
            {
                try
                {
                    // Gives s_server a second to start listening before the program connects.
                    System.Threading.Thread.Sleep(1000);
                    var result = Host.Exec("mono", Program + " https://localhost:8444/");
                    Assert.Equal(4, result.Item1);
                    Assert.Contains("Request failed", result.Item2);
                }
                finally
                {
                    server.Kill();
                }
            }
        }
    }
}
