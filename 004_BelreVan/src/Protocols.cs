/*
 * Names of the selectable VPN protocols, compared against the saved setting by AppData.Protocol.
 */
namespace BelreVan
{
    public class Protocols
    {
        public const string Auto = "Auto";
        public const string IkeV2 = "IKEv2";
        public const string OpenVpnUdp = "OpenVPN UDP";
        public const string OpenVpnTcp = "OpenVPN TCP";
    }
}
