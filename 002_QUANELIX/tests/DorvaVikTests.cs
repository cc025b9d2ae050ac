using System;
using System.IO;
using Xunit;

namespace QUANELIX.Tests
{
    /// <summary>
    /// DorvaVik run as a process against the started FENTELIO stand-in, with this server's client
    /// certificate from the machine store.
    /// </summary>
    public class DorvaVikTests
    {
        /// <summary>
        /// Host.Root walks up from the test binaries to the folder holding stubs, so the Debug
        /// net48 build must exist below it.
        /// </summary>
        static readonly string Program = Path.Combine(Host.Root, "002_QUANELIX/src/DorvaVik/bin/Debug/net48/DorvaVik.exe");

        static Tuple<int, string> DorvaVik(string arguments)
        {
            return Host.Exec("mono", Program + " " + arguments);
        }

        [Fact]
        public void NotifiesTheDevicesOfKnownUsers()
        {
            Assert.Equal(0, DorvaVik("alice@dalroto.example 2").Item1);
            // Without a job count the logged push reports 0 jobs.
            Assert.Equal(0, DorvaVik("bob@dalroto.example").Item1);
            string[] log = File.ReadAllLines(Path.Combine(Host.Run, "logs/fentelio.log"));
            Assert.Contains(log, line => line.EndsWith("push to the devices of alice@dalroto.example: 2 print job(s) ready"));
            Assert.Contains(log, line => line.EndsWith("push to the devices of bob@dalroto.example: 0 print job(s) ready"));
        }

        [Fact]
        public void MapsTheServiceAnswersToExitCodes()
        {
            var usage = DorvaVik("");
            Assert.Equal(8, usage.Item1);
            Assert.Contains("DorvaVik.exe <email address> [<job count>]", usage.Item2);
            // Exit codes: no argument gives 8 with usage text, a domain the service does not know
            // gives 5, and a malformed address gives 3.
            Assert.Equal(5, DorvaVik("someone@other.example").Item1);
            Assert.Equal(3, DorvaVik("not-an-address").Item1);
        }

        [Fact]
        public void FailsWhenTheServiceIsStopped()
        {
            Host.Exec("/bin/sh", "-c \"kill $(cat " + Host.Run + "/fentelio.pid)\"");
            try
            {
                Assert.Equal(1, DorvaVik("alice@dalroto.example").Item1);
            }
            finally
            {
                Host.Stub("fentelio.sh");
            }
        }
    }
}
