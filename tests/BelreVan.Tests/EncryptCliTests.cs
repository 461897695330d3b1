/*
 * Runs the built encrypt command-line program of the "001_BelreVan" part with an argument made by
 * Security.EncryptWithCompression from "tag|ticks|payload", and checks that it prints the payload.
 * For each bad argument it checks that the program prints nothing and writes a given reason to
 * this month's encript_log. The "programs" collection keeps these runs from overlapping with the
 * other program tests.
 */
using System;
using BelreVan.Util;
using Xunit;

namespace BelreVan.Tests
{
    [Collection("programs")]
    public class EncryptCliTests
    {
        static readonly string Folder = Programs.OutputOf("001_BelreVan");
        static readonly string Cli = System.IO.Path.Combine(Folder, "BelreVan.Encrypt.Cli");

        /// <summary>
        /// The second field is a UTC tick count. The stale and future cases show the program checks
        /// it against its own clock. The payload may hold its own pipes: "user|secret" comes back
        /// whole.
        /// </summary>
        static string Fresh(string payload, long ticks) => Security.EncryptWithCompression($"tag|{ticks}|{payload}");

        [Fact]
        public void PrintsThePayloadOfAFreshArgument()
        {
            var output = Programs.Run(Cli, "/", Fresh("user|secret", DateTime.UtcNow.Ticks));
            Assert.Equal("user|secret", output.TrimEnd());
        }

        [Theory]
        [InlineData("none", "Incorrect args count")]
        [InlineData("not-encrypted", "Invalid data 1")]
        [InlineData("non-numeric", "Invalid data 2")]
        [InlineData("stale", "Invalid data 3")]
        [InlineData("future", "Invalid data 3")]
        public void RejectsABadArgumentInTheLogOnly(string kind, string logged)
        {
            // Deleting the log first means the Contains check only sees lines from this run.
            Programs.DeleteMonthLog(Folder, "encript_log");
            // "soon" cannot be read as a tick count. Ten seconds before or after now is already
            // outside the accepted window. The base64 text was not made by EncryptWithCompression.
            var args = kind switch
            {
                "none" => new string[0],
                "not-encrypted" => new[] { "bm90IGVuY3J5cHRlZA==" },
                "non-numeric" => new[] { Security.EncryptWithCompression("tag|soon|payload") },
                "stale" => new[] { Fresh("payload", DateTime.UtcNow.AddSeconds(-10).Ticks) },
                _ => new[] { Fresh("payload", DateTime.UtcNow.AddSeconds(10).Ticks) },
            };

            // Even when the argument is rejected the program prints nothing, so the reason can
            // only be found in the log.
            Assert.Equal("", Programs.Run(Cli, "/", args));
            Assert.Contains(logged, Programs.MonthLog(Folder, "encript_log"));
        }
    }
}
