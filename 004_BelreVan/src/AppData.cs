/*
 * Holds the application's shared state as static members. Settings-backed properties read
 * Settings.Default and save on every set. Session, server and shadow-server data are kept in
 * memory and assigned by other code. The startup entry lives in the Windows Run registry key.
 * Recently used server ids are stored as one colon-separated string, and MakeServers combines them
 * with Servers into a grouped list that has name-only entries between the groups.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using BelreVan.Model;
using BelreVan.Properties;
using BelreVan.Util;
using BelreVan.ViewModel;

namespace BelreVan
{
    public class AppData
    {
        /// <summary>
        /// Cap applied by AddRecentlyUsedServerId: only the five most recent ids are written back.
        /// </summary>
        private const int RecentServersMaxCount = 5;

        /// <summary>
        /// Opened writable once, when the class is first used, on the current user's Run key, whose
        /// values Windows launches at logon; StartOnBoot reads and writes one value there.
        /// </summary>
        private static readonly RegistryKey RegistryKey = Registry.CurrentUser.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

        private static string _protocol = null;


        public static AppViewModel AppViewModel { get; set; } = new AppViewModel();
        public static UpdateInfo UpdateInfo { get; set; }
        public static Session CurrentSession { get; set; }

        /// <summary>
        /// False when there is no session; true only when the day and hour counts are both exactly
        /// zero.
        /// </summary>
        public static bool SubscriptionExpired => (CurrentSession != null)
                                                  && (CurrentSession.ExpiryDateInDays == 0)
                                                  && (CurrentSession.ExpiryDateInHours == 0);

        public static List<Server> Servers { get; set; }

        public static int SelectedServerId
        {
            get => Settings.Default.selected_server_id;
            set
            {
                Settings.Default.selected_server_id = value;
                Settings.Default.Save();
            }
        }

        public static string Protocol
        {
            get
            {
                // The first read caches the value, and later reads skip Settings, so a change made
                // directly to the setting is not seen for the rest of the process.
                if (!string.IsNullOrEmpty(_protocol)) return _protocol;

                _protocol = Settings.Default.protocol;

                // Any stored value other than the three concrete protocols, including an empty
                // one, is returned as Auto; the setting itself is left unchanged.
                if (_protocol != Protocols.IkeV2 &&
                    _protocol != Protocols.OpenVpnUdp &&
                    _protocol != Protocols.OpenVpnTcp)
                {
                    _protocol = Protocols.Auto;
                }

                return _protocol;
            }
            // Stores the value without checking it against Protocols; a null or empty value leaves
            // the cache empty, so the next read goes back to the setting.
            set
            {
                _protocol = value;
                Settings.Default.protocol = _protocol;
                Settings.Default.Save();
            }
        }

        public static ShadowServer ShadowServer { get; set; }
        public static string TempPassword { get; set; } = string.Empty;
        public static string TempEmail { get; set; } = string.Empty;

        /// <summary>
        /// Null when Servers is null, when no server has the selected id, or when that server is
        /// disabled.
        /// </summary>
        public static Server SelectedServer => Servers?.FirstOrDefault(s => (s.id == SelectedServerId) && (s.enabled));

        public static string SavedEmail
        {
            get => Settings.Default.email;
            set
            {
                Settings.Default.email = value;
                Settings.Default.Save();
            }
        }

        public static string SavedPassword
        {
            // The setting holds only the encrypted form; the getter decrypts with the same
            // Security helper the setter uses.
            get => Security.DecryptString(Settings.Default.password);
            set
            {
                Settings.Default.password = Security.EncryptString(Security.ToSecureString(value));
                Settings.Default.Save();
            }
        }

        public static string ApiServerAddress
        {
            get
            {
                // An empty setting means the built-in default address is used, so assigning an
                // empty string restores the default.
                if (string.IsNullOrEmpty(Settings.Default.api_server_address))
                {
                    // Fallback to default value
                    return "203.0.113.10";
                }
                return Settings.Default.api_server_address;
            }
            set
            {
                Settings.Default.api_server_address = value;                
                Settings.Default.Save();
            }
        }

        public static bool ApiServerAddressConfiguredExplicitly
        {
            get
            {
                return !string.IsNullOrEmpty(Settings.Default.api_server_address);
            }
        }

        public static bool StartOnBoot
        {
            get
            {
                // Any registry error reads as not enabled.
                try
                {
                    return !string.IsNullOrEmpty(RegistryKey.GetValue("BelreVan")?.ToString());
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    // Enabling writes the entry assembly's path, and disabling removes the value
                    // without failing if it is absent; errors in either branch are swallowed, so
                    // the caller gets no failure signal.
                    if (value) {
                        RegistryKey.SetValue("BelreVan", Assembly.GetEntryAssembly()?.Location);
                    }
                    else
                    {
                        RegistryKey.DeleteValue("BelreVan", false);
                    }
                }
                catch
                {
                }
            }
        }

        public static bool ConnectOnStart
        {
            get => Settings.Default.connect_on_start;
            set
            {
                Settings.Default.connect_on_start = value;
                Settings.Default.Save();
            }
        }

        public static bool KillSwitchEnabled
        {
            get => Settings.Default.kill_switch;
            set
            {
                Settings.Default.kill_switch = value;
                Settings.Default.Save();
            }
        }

        public static bool ShadowingEnabled
        {
            get => Settings.Default.shadowing;
            set
            {
                Settings.Default.shadowing = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Parses the setting into a new list on each read, so changing the returned list has no
        /// effect until it is assigned back; empty and non-numeric parts are skipped, e.g.
        /// "12:7::x:3" yields [12, 7, 3].
        /// </summary>
        public static List<int> RecentlyUsedServerIds
        {
            get
            {
                var recentIds = new List<int>();
                var recentIdsStr = Settings.Default.recently_used_server_ids;

                if (string.IsNullOrWhiteSpace(recentIdsStr)) return new List<int>();

                foreach (var recentIdStr in recentIdsStr.Split(':'))
                {
                    if (string.IsNullOrWhiteSpace(recentIdStr)) continue;

                    if (int.TryParse(recentIdStr, out var recentId))
                    {
                        recentIds.Add(recentId);
                    }
                }

                return recentIds;
            }
            set
            {
                Settings.Default.recently_used_server_ids = string.Join(":", value);
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Ignores a null id, moves the id to the front after dropping any earlier copy, and keeps
        /// the five most recent: with "3:8:5:1:9" stored, adding 5 gives "5:3:8:1:9" and adding 4
        /// gives "4:3:8:5:1".
        /// </summary>
        public static void AddRecentlyUsedServerId(int? serverId)
        {
            if (serverId == null) return;

            var ids = RecentlyUsedServerIds ?? new List<int>();

            if (ids.Contains(serverId.Value)) ids.Remove(serverId.Value);
            ids.Insert(0, serverId.Value);

            Settings.Default.recently_used_server_ids = string.Join(":", ids.Take(RecentServersMaxCount));
            Settings.Default.Save();
        }

        /// <summary>
        /// Returns null when there are no servers. Otherwise the list starts with a name-only Auto
        /// entry. If any recent id matches a server, a Recently Used entry, those servers in
        /// recency order and an All entry follow, then the remaining servers; ids with no matching
        /// server are dropped.
        /// </summary>
        public static List<Server> MakeServers()
        {
            if ((Servers == null) || !Servers.Any()) return null;
            
            var resultList = new List<Server>();

            resultList.Add(new Server { name = "Auto" });

            var recentServers = RecentlyUsedServerIds
                .Select(recentId => Servers.FirstOrDefault(s => s.id == recentId))
                .Where(recentServer => recentServer != null).ToList();

            if (recentServers.Any()){
                resultList.Add(new Server { name = "Recently Used" });
                resultList.AddRange(recentServers);
                resultList.Add(new Server { name = "All" });

                // OrderByDescending on a bool puts enabled servers before disabled ones and, being
                // a stable sort, keeps the original order within each group.
                resultList.AddRange(Servers.Except(recentServers).OrderByDescending(s => s.enabled));
            }
            else
            {
                resultList.AddRange(Servers.OrderByDescending(s => s.enabled));
            }

            return resultList;
        }

        public static object SmartNameResolutionInitialValue { get; set; }

        public static object MulticastNameResolutionInitialValue { get; set; }

        public static string TeredoInitialState { get; set; }

        public static DataUsage DataUsage { get; set; }
    }
}
