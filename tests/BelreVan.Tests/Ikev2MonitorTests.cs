/*
 * Tests the RAS event monitor of the "002_BelreVanIkev2" part end to end. The monitor runs under
 * script(1), the test dials and hangs up an IKEv2 VPN entry through DotRas, and it checks that the
 * monitor prints and logs both events. A key press then ends the monitor. Output is collected on a
 * background thread into a locked StringBuilder. Each step polls through WaitFor until the
 * expected text appears or 15 seconds pass, and the finally block makes sure the monitor does not
 * outlive the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DotRas;
using Xunit;

namespace BelreVan.Tests
{
    [Collection("programs")]
    public class Ikev2MonitorTests
    {
        static readonly string Folder = Programs.OutputOf("002_BelreVanIkev2");

        [Fact]
        public void PrintsAndLogsEachConnectionThatComesAndGoesUntilAKey()
        {
            const string name = "Ikev2MonitorTest";
            Programs.DeleteMonthLog(Folder, "ikev2_log");
            // Console.ReadKey needs a terminal, so the monitor runs in a pseudo-terminal made by script(1).
            var info = new ProcessStartInfo("script", $"-qfec \"{Path.Combine(Folder, "BelreVan.Ikev2")}\" /dev/null")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["TERM"] = "xterm";
            var output = new StringBuilder();
            using var monitor = Process.Start(info);
            try
            {
                // Output lines arrive on a pool thread, so appends take the same lock that Printed
                // reads under.
                monitor.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                monitor.BeginOutputReadLine();
                // Dialing only starts after the monitor logs that it is watching, so the connect
                // event cannot come before it listens.
                WaitFor(() => Programs.MonthLog(Folder, "ikev2_log").Contains("Start monitoring"));

                var book = new RasPhoneBook(null);
                book.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
                if (!book.Entries.Any(e => e.Name == name))
                    book.Entries.Add(RasEntry.CreateVpnEntry(name, "127.0.0.1", RasVpnStrategy.IkeV2Only, RasDevice.GetDevices()[0]));
                using var dialer = new RasDialer { EntryName = name, PhoneBookPath = book.Path, Credentials = new NetworkCredential("user", "secret") };
                // DialAsync returns at once, and success is judged only by the monitor's printed
                // line.
                dialer.DialAsync();
                WaitFor(() => Printed(output).Contains("Connected " + name));

                // Single throws unless exactly one active connection has this entry name.
                RasConnection.GetActiveConnections().Single(c => c.EntryName == name).HangUp();
                WaitFor(() => Printed(output).Contains("Disconnected " + name));

                // The keystroke goes through the pseudo-terminal to the monitor's ReadKey. The log
                // line confirms that it stopped.
                monitor.StandardInput.Write("q");
                monitor.StandardInput.Flush();
                WaitFor(() => Programs.MonthLog(Folder, "ikev2_log").Contains("End monitoring RAS events"));
                var log = Programs.MonthLog(Folder, "ikev2_log");
                Assert.Contains("Connected " + name, log);
                Assert.Contains("Disconnected " + name, log);
            }
            finally
            {
                // After Main returns, Mono's shutdown now and then waits for a pool thread that parked
                // as it began, until the park times out (5 to 60 s). So the monitor gets a few seconds,
                // and is then ended, the child of script(1) first so that script reaps it and exits.
                if (!monitor.WaitForExit(5000))
                {
                    try
                    {
                        // This /proc file lists, separated by spaces, the PIDs of script's direct
                        // children, which here is the monitor itself.
                        foreach (var child in File.ReadAllText($"/proc/{monitor.Id}/task/{monitor.Id}/children").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            Process.GetProcessById(int.Parse(child)).Kill();
                    }
                    catch (Exception) { } // it has exited meanwhile
                    // If script is still alive after losing its child, script itself is killed.
                    if (!monitor.WaitForExit(5000)) monitor.Kill();
                }
            }
        }

        static string Printed(StringBuilder output) { lock (output) return output.ToString(); }

        /// <summary>
        /// Polls every 100 ms. After 15 s the assertion fails the test with "timed out" instead of
        /// letting it hang.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
