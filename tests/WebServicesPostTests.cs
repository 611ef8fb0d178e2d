using System.IO;
using System.IO.Compression;
using Xunit;

namespace WebServices.Tests
{
    public class WebServicesPostTests : IClassFixture<StubFixture>
    {
        private readonly int port;

        public WebServicesPostTests(StubFixture stub)
        {
            port = stub.Port;
        }

        private static void Write(string folder, string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, "Pli", name), text);
        }

        /// <summary>
        /// NMIDiscovery and NMIDetail have their own WebClient calls, any other resource a plain post.
        /// </summary>
        [Theory]
        [InlineData("NMIDiscovery")]
        [InlineData("NMIDetail")]
        [InlineData("Other")]
        public void PostsEachFileInPliUntilAStopFile(string service)
        {
            ProgramRun run = ProgramRun.Run("WebServicesPost", port, folder =>
            {
                Write(folder, "request.xml", "<Request><Id>X1</Id></Request>");
                using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, "Pli", "zipped.zip"), ZipArchiveMode.Create))
                using (StreamWriter entry = new StreamWriter(zip.CreateEntry("zipped.xml").Open()))
                    entry.Write("<Request><Id>Z2</Id></Request>");
                // Files waiting are posted before the stop file is looked for.
                Write(folder, "SrvStop.stp", "");
            }, "Resource", "/msats/ws/" + service + "/", "CycleInSec", "1");

            Assert.Equal(0, run.ExitCode);
            // Files sorts by name, so the expected order is fixed.
            Assert.Equal(new[] { "request.xml", "zipped.zip" }, run.Files(Path.Combine("Pli", "Done")));
            Assert.Empty(run.Files("Pli"));
            Assert.Contains("<" + service + "Response participant=\"PM-Test\">", run.Text("Plo", "request"));
            Assert.Contains("<Id>X1</Id>", run.Text("Plo", "request"));
            Assert.Contains("<Id>Z2</Id>", run.Text("Plo", "zipped"));
        }

        [Fact]
        public void RejectedFileGoesToErrorAndEndsTheRun()
        {
            ProgramRun run = ProgramRun.Run("WebServicesPost", port, folder => Write(folder, "bad.xml", "not xml"));

            Assert.Equal(1, run.ExitCode);
            Assert.Equal(new[] { "bad.xml" }, run.Files(Path.Combine("Pli", "Error")));
            Assert.Empty(run.Files("Pli"));
            Assert.Contains("- Response Bad request", run.Log);
        }
    }
}
