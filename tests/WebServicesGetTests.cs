using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace WebServices.Tests
{
    public class WebServicesGetTests : IClassFixture<StubFixture>
    {
        private readonly int port;

        public WebServicesGetTests(StubFixture stub)
        {
            port = stub.Port;
        }

        [Fact]
        public void SendsEachConfiguredEnquiryAndWritesItsReplyIntoPlo()
        {
            ProgramRun run = ProgramRun.Run("WebServicesGet", port, null);

            Assert.Equal(0, run.ExitCode);
            // One file per enquiry; Text then finds each by its name prefix and needs exactly one
            // file to match it.
            Assert.Equal(5, run.Files("Plo").Length);
            Assert.Contains("<nmi>1900000000</nmi>", run.Text("Plo", "nmidetail"));
            Assert.Contains("<deliveryPointIdentifier>SW001</deliveryPointIdentifier>", run.Text("Plo", "dpid"));
            Assert.Contains("<meterSerialNumber>METER00000001</meterSerialNumber>", run.Text("Plo", "meterserial"));
            Assert.Contains("<transactionId>20150918000005</transactionId>", run.Text("Plo", "msatslimits"));
            string address = run.Text("Plo", "address");
            Assert.Contains("<streetName>SAMPLE</streetName>", address);
            Assert.Contains("<stateOrTerritory>WA</stateOrTerritory>", address);
            // The stand-in echoes every query parameter, so a blank field that was sent would show.
            Assert.DoesNotContain("<lotNumber", address);
        }

        [Fact]
        public void AcceptZipWritesZipFiles()
        {
            ProgramRun run = ProgramRun.Run("WebServicesGet", port, null, "Accept", "application/zip",
                "DoNmiDetail", null, "DoNmiDiscoveryDpid", null, "DoNmiDiscoveryMeterSerial", null, "DoNmiDiscoveryAddress", null);

            Assert.Equal(0, run.ExitCode);
            string file = Path.Combine(run.Folder, "Plo", run.Files("Plo").Single());
            Assert.EndsWith(".zip", file);
            using (ZipArchive zip = ZipFile.OpenRead(file))
            using (StreamReader entry = new StreamReader(zip.Entries.Single().Open()))
                Assert.Contains("<transactionId>20150918000005</transactionId>", entry.ReadToEnd());
        }

        [Fact]
        public void TooFewValuesForAnEnquiryFails()
        {
            // Two comma-separated values where the enquiry needs more: the run must stop with exit
            // code 1 and write nothing to Plo.
            ProgramRun run = ProgramRun.Run("WebServicesGet", port, null, "DoNmiDetail", "20150918000001,1900000000");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Call to [DoNmiDetail] has not enough parameters", run.Log);
            Assert.Empty(run.Files("Plo"));
        }

        [Fact]
        public void RefusedRequestLogsTheReplyButNotTheCredentials()
        {
            ProgramRun run = ProgramRun.Run("WebServicesGet", port, null, "Password", "wrong");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Web request exception", run.Log);
            Assert.Contains("- Req Headers Authorization=****", run.Log);
            Assert.Contains("- Response Unauthorized", run.Log);
            // Base64 of user:password is what a Basic Authorization header carries, so this checks
            // that the header value is masked in the log.
            Assert.DoesNotContain(Convert.ToBase64String(Encoding.Default.GetBytes("myself:wrong")), run.Log);
            Assert.Empty(run.Files("Plo"));
        }
    }
}
