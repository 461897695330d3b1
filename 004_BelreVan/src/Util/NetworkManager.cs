using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using NLog;

namespace BelreVan.Util
{
    /// <summary>
    /// The network work the client does outside the tunnels: addresses, adapters, port probes, and
    /// the Windows commands (netsh, ipconfig, route) that change the system's networking.
    /// </summary>
    public class NetworkManager
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        const int ProbeTimeoutMilliseconds = 3000;

        /// <summary>An IPv4 address in host order, as the kill switch filters take it: 10.0.0.1 gives 0x0A000001.</summary>
        public static int IpToInt32(string ip)
        {
            var bytes = IPAddress.Parse(ip).GetAddressBytes();
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }

        /// <summary>The IPv4 interface index of the adapter with this name or description, or -1 when there is none.</summary>
        public static int GetNetworkIndex(string name)
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name || n.Description == name);
            return adapter?.GetIPProperties().GetIPv4Properties()?.Index ?? -1;
        }

        /// <summary>Writes the system's WFP filters to filters.xml in the working directory, and returns what netsh said.</summary>
        public static string GetWfpFiltersXml() => RunCommand("netsh", "wfp show filters");

        public static void FlushDns() => RunCommand("ipconfig", "/flushdns");

        public static string GetTeredoStatus() => RunCommand("netsh", "interface teredo show state");

        public static void DisableTeredo() => SetTeredoState("disabled");

        public static void SetTeredoState(string state) => RunCommand("netsh", "interface teredo set state " + state);

        /// <summary>Routes the shadowsocks server through the default gateway, outside the VPN tunnel.</summary>
        public static void AddShadowsocksRoute(string ip)
        {
            var gateway = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway == null)
            {
                Logger.Error("No default gateway for the shadowsocks route to " + ip);
                return;
            }
            RunCommand("route", $"add {ip} mask 255.255.255.255 {gateway}");
        }

        public static void DeleteShadowsocksRoute(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return;
            RunCommand("route", "delete " + ip);
        }

        /// <summary>"IPV4" for a dotted IPv4 address, "IPV6" for an IPv6 address, otherwise an empty string.</summary>
        public static string CheckIpVersion(string ip)
        {
            if (!IPAddress.TryParse(ip?.Trim(), out var address)) return string.Empty;
            if (address.AddressFamily == AddressFamily.InterNetworkV6) return "IPV6";
            return ip.Trim().Split('.').Length == 4 ? "IPV4" : string.Empty;
        }

        /// <summary>Sends an IKEv2 IKE_SA_INIT header to UDP port 500; true when the server answers in time.</summary>
        public static Task<bool> CheckIkev2Port(string ip)
        {
            var probe = new byte[28];
            Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, probe, 0, 8); // initiator SPI
            probe[17] = 0x20; // version 2.0
            probe[18] = 34;   // IKE_SA_INIT
            probe[19] = 0x08; // initiator
            probe[27] = 28;   // length
            return ProbeUdpPort(ip, 500, probe);
        }

        /// <summary>Sends an OpenVPN client hard reset to UDP port 1194; true when the server answers in time.</summary>
        public static Task<bool> CheckOpenVpnUdpPort(string ip)
        {
            var probe = new byte[14];
            probe[0] = 7 << 3; // P_CONTROL_HARD_RESET_CLIENT_V2, key id 0
            Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, probe, 1, 8); // session id
            return ProbeUdpPort(ip, 1194, probe);
        }

        static async Task<bool> ProbeUdpPort(string ip, int port, byte[] probe)
        {
            try
            {
                using var client = new UdpClient();
                client.Connect(ip, port);
                await client.SendAsync(probe, probe.Length);
                var receive = client.ReceiveAsync();
                var answered = await Task.WhenAny(receive, Task.Delay(ProbeTimeoutMilliseconds)) == receive;
                return answered && receive.Result.Buffer.Length > 0;
            }
            catch (Exception e)
            {
                Logger.Debug($"UDP probe of {ip}:{port} failed: {e.Message}");
                return false;
            }
        }

        static string RunCommand(string fileName, string arguments)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                });
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{fileName} {arguments} failed");
                return string.Empty;
            }
        }
    }
}
