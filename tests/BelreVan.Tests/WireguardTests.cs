/*
 * Runs the "003_BelreVanWireguard" starter on a temporary config file. It checks the printed peer
 * endpoint, the tunnel.dll left in the output folder and the wg_log lines for a full start and
 * stop. A second test checks that running without arguments logs the count.
 */
using System.IO;
using Xunit;

namespace BelreVan.Tests
{
    [Collection("programs")]
    public class WireguardTests
    {
        static readonly string Folder = Programs.OutputOf("003_BelreVanWireguard");
        static readonly string Starter = Path.Combine(Folder, "BelreVan.Wireguard");

        [Fact]
        public void BringsTheLibrariesAndRunsTheTunnelServiceOnTheConfig()
        {
            var config = Path.GetTempFileName();
            // A minimal config with one interface and one peer. Only the peer endpoint is looked
            // for in the output.
            File.WriteAllText(config, "[Interface]\nPrivateKey = yAup8SN+mJEFao15oed8vzBId+xv2aVTQvLJtJ7mBbs=\nAddress = 10.0.0.2/24\n\n" +
                "[Peer]\nPublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=\nEndpoint = 198.51.100.1:51820\n");
            Programs.DeleteMonthLog(Folder, "wg_log");

            // The working directory is the output folder, which is where tunnel.dll is expected to
            // appear.
            var output = Programs.Run(Starter, Folder, config);

            Assert.Contains("peer 198.51.100.1:51820", output);
            Assert.True(File.Exists(Path.Combine(Folder, "tunnel.dll")));
            var log = Programs.MonthLog(Folder, "wg_log");
            Assert.Contains("bringing libraries", log);
            Assert.Contains("starting wg service on x64 platform", log);
            Assert.Contains("stop wg service", log);
        }

        [Fact]
        public void LogsAWrongArgumentCount()
        {
            Programs.DeleteMonthLog(Folder, "wg_log");
            // With no arguments, nothing printed is checked; only the log line is.
            Programs.Run(Starter, Folder);
            Assert.Contains("Invalid number of arguments(0)", Programs.MonthLog(Folder, "wg_log"));
        }
    }
}
