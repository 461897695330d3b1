/*
 * Wraps native filter functions from KillSwitch.dll to let traffic through only to chosen
 * destinations. Enable adds permit filters for DHCP, loopback and the private address ranges. It
 * then permits the API server, every known server, the shadow server and two named network
 * adapters, and calls Block last. Disable finds filters by display name in a filters.xml file and
 * deletes each by its id.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using NLog;
using BelreVan.Util;

namespace BelreVan
{
    public class KillSwitch
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [DllImport("KillSwitch.dll", EntryPoint = "PermitDhcp", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PermitDhcp();

        [DllImport("KillSwitch.dll", EntryPoint = "PermitIpRange", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PermitIpRange(Int32 ip, Int32 mask);

        [DllImport("KillSwitch.dll", EntryPoint = "PermitInterface", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PermitInterface(Int32 index);

        [DllImport("KillSwitch.dll", EntryPoint = "Block", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Block();

        [DllImport("KillSwitch.dll", EntryPoint = "Delete", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Delete(Int32 filterId);

        public static void Enable()
        {
            PermitDhcp();

            PermitIpRange(NetworkManager.IpToInt32("127.0.0.1"), NetworkManager.IpToInt32("255.255.255.255"));
            PermitIpRange(NetworkManager.IpToInt32("192.168.0.0"), NetworkManager.IpToInt32("255.255.0.0"));
            PermitIpRange(NetworkManager.IpToInt32("172.16.0.0"), NetworkManager.IpToInt32("255.240.0.0"));
            PermitIpRange(NetworkManager.IpToInt32("10.0.0.0"), NetworkManager.IpToInt32("255.0.0.0"));            
            // ApiServerAddress returns the fallback when no address is set, so some API address is
            // always permitted.
            PermitIpRange(NetworkManager.IpToInt32(AppData.ApiServerAddress),NetworkManager.IpToInt32("255.255.255.255"));

            foreach (var server in AppData.Servers)
            {
                PermitIpRange(NetworkManager.IpToInt32(server.ip), NetworkManager.IpToInt32("255.255.255.255"));
            }

            // A shadow server is optional, so its address is permitted only when one is set.
            if (AppData.ShadowServer != null)
            {
                PermitIpRange(NetworkManager.IpToInt32(AppData.ShadowServer.ip), NetworkManager.IpToInt32("255.255.255.255"));
            }

            PermitInterface(NetworkManager.GetNetworkIndex("BelreVan IKEv2"));
            PermitInterface(NetworkManager.GetNetworkIndex("TAP-Windows Adapter V9"));

            // Called only after every permit filter above has been added.
            Block();
            Logger.Debug("Kill Switch: Added all wfp filters.");
        }

        public static void Disable()
        {
            // The filter dump is only logged; the loop below reads filters.xml from the current
            // working directory.
            var filtersXml = NetworkManager.GetWfpFiltersXml();
            Logger.Debug($"Kill Switch: {filtersXml}");
            try
            {
                var xmlDoc = XElement.Load("filters.xml");
                Logger.Debug("Kill Switch: Loaded wfp filters xml.");
                // Only items whose display name matches the kill-switch name are deleted; any
                // exception, such as a missing file or an item without displayData, is logged and
                // stops the remaining deletions.
                foreach (var node in xmlDoc.Element("filters")
                    .Elements("item")
                    .Where(el => (string) el.Element("displayData").Element("name") == "DravirioKillSwitch"))
                {
                    var filterId = (int) node.Element("filterId");
                    Logger.Debug($"Kill Switch: filterId={filterId}");
                    Delete(filterId);
                }
                Logger.Debug("Kill Switch: Deleted all filters.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
