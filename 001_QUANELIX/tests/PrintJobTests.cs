/*
 * Calls the print-job endpoints of the started server through Host.Curl and checks status codes,
 * headers and JSON text in the raw curl output. Host.Curl presents a user's device certificate
 * from the run folder, or none. The expected sizes follow the stub job files: alice's letter.pdf
 * has 3000 bytes and big.pdf has 1500000. The host collection keeps these tests from running in
 * parallel with the other classes of that collection, since they share one server.
 */
using System.IO;
using Xunit;

namespace QUANELIX.Tests
{
    /// <summary>
    /// The print job jobs over HTTPS with device certificates, against the started LorroRo and directory.
    /// </summary>
    [Collection("host")]
    public class PrintJobTests
    {
        [Fact]
        public void ListsTheJobFilesOfTheUser()
        {
            var list = Host.Curl("printJobList", "alice@dalroto.example");
            Assert.Equal(200, list.Item1);
            Assert.Contains("\"FileName\":\"letter.pdf\"", list.Item2);
            Assert.Contains("\"FileSize\":1500000", list.Item2);
            // Without a client certificate the same list is refused with 401.
            Assert.Equal(401, Host.Curl("printJobList").Item1);
        }

        [Fact]
        public void ShowsTheInfoOfOneJob()
        {
            var info = Host.Curl("printJobInfo?name=letter.pdf", "alice@dalroto.example");
            Assert.Equal(200, info.Item1);
            Assert.Contains("\"FileSize\":3000", info.Item2);
            // An unknown name gives 404, not an empty 200.
            Assert.Equal(404, Host.Curl("printJobInfo?name=nothing.pdf", "alice@dalroto.example").Item1);
        }

        [Fact]
        public void DownloadsAWholeSmallJob()
        {
            var job = Host.Curl("getPrintJob?name=letter.pdf", "alice@dalroto.example");
            Assert.Equal(200, job.Item1);
            Assert.Contains("Content-Length: 3000", job.Item2);
            Assert.Contains("X-File-Size: 3000", job.Item2);
            Assert.Contains("X-Status: finished", job.Item2);
        }

        [Fact]
        public void DownloadsInRanges()
        {
            // Bytes 0-999 are the first 1000 of 3000, so the end is not reached and the status is
            // partial. The open range 2000- returns bytes 2000 to 2999, the last 1000, so it reads
            // finished.
            var first = Host.Curl("getPrintJob?name=letter.pdf", "alice@dalroto.example", "-H 'Range: bytes=0-999'");
            Assert.Equal(206, first.Item1);
            Assert.Contains("Content-Length: 1000", first.Item2);
            Assert.Contains("X-Status: partial", first.Item2);
            var last = Host.Curl("getPrintJob?name=letter.pdf", "alice@dalroto.example", "-H 'Range: bytes=2000-'");
            Assert.Equal(206, last.Item1);
            Assert.Contains("Content-Length: 1000", last.Item2);
            Assert.Contains("X-Status: finished", last.Item2);
            // From offset 1048576 only 1500000 - 1048576 = 451424 bytes remain, so this range is
            // served while the whole file is refused below.
            var big = Host.Curl("getPrintJob?name=big.pdf", "alice@dalroto.example", "-H 'Range: bytes=1048576-'");
            Assert.Equal(206, big.Item1);
            Assert.Contains("X-File-Size: 1500000", big.Item2);
        }

        [Fact]
        public void RefusesMoreThanOneMegabyte()
        {
            var big = Host.Curl("getPrintJob?name=big.pdf", "alice@dalroto.example");
            Assert.Equal(400, big.Item1);
            Assert.Contains("exceeds internal limit of 1MB", big.Item2);
        }

        [Fact]
        public void DeletesAJobLogically()
        {
            // The delete is logical: afterwards list, info, download and a second delete all treat
            // report.pdf as absent, yet the file stays in bob's job folder.
            Assert.Equal(200, Host.Curl("deletePrintJob?name=report.pdf", "bob@dalroto.example").Item1);
            Assert.DoesNotContain("report.pdf", Host.Curl("printJobList", "bob@dalroto.example").Item2);
            Assert.Equal(404, Host.Curl("printJobInfo?name=report.pdf", "bob@dalroto.example").Item1);
            Assert.Equal(404, Host.Curl("getPrintJob?name=report.pdf", "bob@dalroto.example").Item1);
            Assert.Equal(404, Host.Curl("deletePrintJob?name=report.pdf", "bob@dalroto.example").Item1);
            Assert.True(File.Exists(Path.Combine(Host.Run, "jobs/bob/report.pdf")));
        }

        [Fact]
        public void RefusesUsersThatTheDirectoryDoesNotAllow()
        {
            // Carol and dave present certificates but get 403, not 401, and the refusal covers
            // downloads too.
            Assert.Equal(403, Host.Curl("printJobList", "carol@dalroto.example").Item1);
            Assert.Equal(403, Host.Curl("printJobList", "dave@dalroto.example").Item1);
            Assert.Equal(403, Host.Curl("getPrintJob?name=letter.pdf", "dave@dalroto.example").Item1);
        }
    }
}
