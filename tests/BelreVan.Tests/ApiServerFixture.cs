/*
 * Runs the API server program from stubs/DravirioApi as a child process over HTTPS on a free
 * loopback port and points the client's ApiServerAddress at it. The constructor caches a
 * self-signed certificate, has Mono trust it, starts the server and waits for its port to open;
 * Dispose kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BelreVan.Tests
{
    /// <summary>
    /// Starts the API server stand-in (stubs/DravirioApi) on a free loopback port with a certificate
    /// for 127.0.0.1 that Mono trusts, and points the client's ApiServerAddress setting at it.
    /// </summary>
    public sealed class ApiServerFixture : IDisposable
    {
        static readonly string CertificateFolder = Path.Combine(Path.GetTempPath(), "belrevan-api-test-certificate");
        readonly Process _server;

        public ApiServerFixture()
        {
            var cert = Path.Combine(CertificateFolder, "cert.pem");
            var key = Path.Combine(CertificateFolder, "key.pem");
            // Only cert.pem is checked, because one openssl call writes both files; -nodes leaves
            // the key without a passphrase so the server can load it.
            if (!File.Exists(cert))
            {
                Directory.CreateDirectory(CertificateFolder);
                Exec("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{key}\" -out \"{cert}\" -days 365 -subj \"/O=BelreVan API test/CN=127.0.0.1\" -addext subjectAltName=IP:127.0.0.1");
            }
            // Runs on every start, so the cached certificate is imported into the user's Mono
            // store even when it was not just made.
            Exec("cert-sync", $"--user \"{cert}\"");

            // Port 0 makes the OS choose a free port, and the listener is stopped so the server
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var dll = Path.Combine(Programs.Root, "stubs", "DravirioApi", "bin", "Debug", "net10.0", "DravirioApi.dll");
            _server = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{dll}\" --urls https://127.0.0.1:{Port} --cert \"{cert}\" --key \"{key}\" --allow-test-payments")
            { UseShellExecute = false });
            // Polls every 200 ms for up to 30 seconds, and stops early if the server process has
            // exited.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!Listening())
            {
                if (DateTime.UtcNow > until || _server.HasExited) throw new InvalidOperationException("The API server stand-in did not start.");
                Thread.Sleep(200);
            }
            AppData.ApiServerAddress = "127.0.0.1:" + Port;
        }

        public int Port { get; }

        bool Listening()
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>The test's own call that makes an account paid until the given date.</summary>
        public void MakePaid(string email, DateTime until)
        {
            using var client = new HttpClient();
            // The format writes the clock fields as given and adds a literal Z, so callers pass a
            // UTC time; fractional seconds are dropped.
            var url = $"https://127.0.0.1:{Port}/stub/paid?email={Uri.EscapeDataString(email)}&until={until:yyyy-MM-ddTHH:mm:ssZ}";
            // Blocks on the result and throws if the server answers 404 for an email it does not
            // know.
            client.PostAsync(url, null).Result.EnsureSuccessStatusCode();
        }

        static void Exec(string file, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit builds one ApiServerFixture for all classes marked [Collection("api")] and disposes it
    /// after them, so payments made by one test stay in effect for later tests.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiServerFixture>
    {
    }
}
