using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace QUANELIX.Tests
{
    /// <summary>
    /// The programs and stand-ins that stubs/start.sh started, driven as a user drives them.
    /// </summary>
    public static class Host
    {
        public const string Url = "https://localhost:8443/LorroRo/v1/";

        public static readonly string Run = Environment.GetEnvironmentVariable("QUANELIX_RUN") ?? "/tmp/quanelix";

        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        /// <summary>Runs a program; returns its exit code and what it printed.</summary>
        public static Tuple<int, string> Exec(string file, string arguments, string input = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null };
            using (Process process = Process.Start(info))
            {
                if (input != null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        /// <summary>An HTTPS request with curl, with the device certificate of user if given: status and response.</summary>
        public static Tuple<int, string> Curl(string path, string user = null, string extra = "")
        {
            string cert = user == null ? "" : string.Format("--cert '{0}/certs/{1}.crt' --key '{0}/certs/{1}.key' ", Run, user);
            string output = Exec("/bin/sh", "-c \"curl -s -i " + cert + extra + " '" + Url + path + "'\"").Item2;
            int status = output.StartsWith("HTTP/") ? int.Parse(output.Substring(9, 3)) : 0;
            return Tuple.Create(status, output);
        }

        /// <summary>A JSON POST request with curl: status and response.</summary>
        public static Tuple<int, string> Post(string path, string json)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, json);
            try { return Curl(path, null, "-H 'Content-Type: application/json' -d @" + file); }
            finally { File.Delete(file); }
        }

        /// <summary>Runs a script of stubs/.</summary>
        public static void Stub(string script, string arguments = "")
        {
            var result = Exec(Path.Combine(Root, "stubs", script), arguments);
            Assert.True(result.Item1 == 0, result.Item2);
        }

        /// <summary>Sets a Web.config value of the deployed app and waits for the restart that follows.</summary>
        public static void Setting(string key, string value)
        {
            Stub("setting.sh", key + " '" + value + "'");
            WaitForApp();
        }

        public static void WaitForApp()
        {
            Thread.Sleep(2500);
            for (int i = 0; i < 60 && Curl("printJobList").Item1 != 401; i++) Thread.Sleep(1000);
        }

        /// <summary>Changes the directory's user sync time of the started LorroRo.</summary>
        public static void TouchSyncTime()
        {
            string ldif = "dn: cn=lorroro,cn=DalroTo Mobile Server,cn=Servers,dc=dalroto\nchangetype: modify\nreplace: DalroTo-tpUserSyncTime\nDalroTo-tpUserSyncTime: " + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "Z\n";
            Assert.Equal(0, Exec("ldapmodify", "-x -H ldap://127.0.0.1:3389 -D cn=admin,dc=dalroto -w secret", ldif).Item1);
            Thread.Sleep(1100);
        }
    }
}
