/*
 * Starts each program once for each bad setting, all runs in parallel, and checks that every run
 * exits with code 1 and that its log holds the expected reason.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace WebServices.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Each bad setting stops the program before any request, so no stand-in is needed.
        /// </summary>
        [Fact]
        public async Task BadSettingsEndTheRunWithTheReasonLogged()
        {
            // A null Value removes the key from the copied config rather than blanking it, and
            // each Key must already be in the shipped config, since ProgramRun finds it with
            // Single. Port 1 only fills the Host setting, which the Host case then removes.
            var cases = new[]
            {
                new { Program = "WebServicesGet", Key = "Host", Value = (string)null, Reason = "Config item null [Host]" },
                new { Program = "WebServicesGet", Key = "Protocol", Value = "HTTPS", Reason = "Protocol incorrect must be http or https" },
                new { Program = "WebServicesGet", Key = "Timeout", Value = "10s", Reason = "Timeout  is not a valid integer" },
                new { Program = "WebServicesPost", Key = "Pli", Value = (string)null, Reason = "Config item null [Pli]" },
                new { Program = "WebServicesPost", Key = "Protocol", Value = "HTTPS", Reason = "Protocol incorrect must be http or https" },
                new { Program = "WebServicesPost", Key = "Timeout", Value = "10s", Reason = "Timeout  is not a valid integer" },
                new { Program = "WebServicesPost", Key = "Resource", Value = "msats/ws/NMIDetail", Reason = "Resource must start and end with /" },
            };
            // Each failed run pauses ten seconds before it exits, so the runs go side by side.
            ProgramRun[] runs = await Task.WhenAll(cases.Select(c => Task.Run(() => ProgramRun.Run(c.Program, 1, null, c.Key, c.Value))));

            // Task.WhenAll keeps the order of its input, so runs[i] belongs to cases[i] however
            // the runs finish.
            for (int i = 0; i < cases.Length; i++)
            {
                Assert.True(runs[i].ExitCode == 1, cases[i].Program + " " + cases[i].Key);
                Assert.Contains(cases[i].Reason, runs[i].Log);
            }
        }
    }
}
