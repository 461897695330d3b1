/*
 * Unit tests for the helpers: IP version detection, UDP port probes against a local server,
 * byte-count formatting and email validation.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelreVan.Util;
using Xunit;

namespace BelreVan.Tests
{
    public class UtilTests
    {
        /// <summary>
        /// The cases show that surrounding spaces are accepted and IPv6 is reported as "IPV6". A
        /// bare number, an octet over 255, a host name and empty text all give "".
        /// </summary>
        [Theory]
        [InlineData("192.168.1.10", "IPV4")]
        [InlineData(" 10.0.0.1 ", "IPV4")]
        [InlineData("fe80::1", "IPV6")]
        [InlineData("1", "")]
        [InlineData("300.1.1.1", "")]
        [InlineData("api.example", "")]
        [InlineData("", "")]
        public void PreferenceTakesOnlyADottedIpv4Address(string text, string version)
        {
            Assert.Equal(version, NetworkManager.CheckIpVersion(text));
        }

        [Fact]
        public async Task PortProbesAreTrueOnlyWhenTheServerAnswers()
        {
            // Binds loopback UDP port 500, the IKE port, which can need elevated rights. It echoes
            // the first datagram back and returns its bytes.
            using var ikeServer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 500));
            var answer = Task.Run(async () =>
            {
                var request = await ikeServer.ReceiveAsync();
                await ikeServer.SendAsync(request.Buffer, request.Buffer.Length, request.RemoteEndPoint);
                return request.Buffer;
            });

            Assert.True(await NetworkManager.CheckIkev2Port("127.0.0.1"));
            var probe = await answer;
            // In an IKE header, bytes 17 to 19 are the version (0x20, i.e. 2.0), the exchange type
            // (34, IKE_SA_INIT) and the flags (0x08, initiator).
            Assert.Equal(new byte[] { 0x20, 34, 0x08 }, new[] { probe[17], probe[18], probe[19] });

            // Nothing answers on the OpenVPN UDP port here, so this probe must be false.
            Assert.False(await NetworkManager.CheckOpenVpnUdpPort("127.0.0.1"));
        }

        /// <summary>
        /// Worked values: 1536 / 1024 = 1.5 gives "2 KB". 5368709120 is 5 × 1024³, giving "5 GB".
        /// 2684354560 is 2.5 × 1024³ and keeps its decimal as "2.5 GB". Negative counts keep their
        /// sign.
        /// </summary>
        [Theory]
        [InlineData(0L, "0 bytes")]
        [InlineData(999L, "999 bytes")]
        [InlineData(1536L, "2 KB")]
        [InlineData(5368709120L, "5 GB")]
        [InlineData(2684354560L, "2.5 GB")]
        [InlineData(-2048L, "-2 KB")]
        public void ProfileFormatsByteCountsWithTheirSuffix(long bytes, string text)
        {
            // The invariant culture fixes the decimal point as ".". The previous culture is
            // restored in finally.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal(text, BytesCalculator.FormatWithCorrespondingSuffix(bytes));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("user@example.com", true)]
        [InlineData("first.last@mail.example.org", true)]
        [InlineData("user@example", false)]
        [InlineData("user.example.com", false)]
        [InlineData("us er@example.com", false)]
        [InlineData("", false)]
        public void LoginAcceptsOnlyAnEmailAddress(string email, bool valid)
        {
            Assert.Equal(valid, Validators.IsEmailValid(email));
        }
    }
}
