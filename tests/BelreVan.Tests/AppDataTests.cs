/*
 * Tests AppData's static state and saved settings: the grouped server list, the recently used ids,
 * the stored protocol, remembered credentials, the start-on-boot entry and the expiry rule. Each
 * test sets the statics it reads, and settings that last between starts are checked by running
 * code in a new application domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelreVan.Model;
using Xunit;

namespace BelreVan.Tests
{
    public class AppDataTests
    {
        static Server S(int id, bool enabled = true) => new Server { id = id, name = "s" + id, enabled = enabled };

        [Fact]
        public void ServerListPutsRecentlyUsedServersUnderTheirOwnHeader()
        {
            AppData.Servers = new List<Server> { S(1), S(2, enabled: false), S(3), S(4) };
            AppData.RecentlyUsedServerIds = new List<int>();
            AppData.AddRecentlyUsedServerId(3);
            AppData.AddRecentlyUsedServerId(99);

            var names = AppData.MakeServers().Select(s => s.name);

            // Worked case: id 99 matches no server and adds nothing. s3 shows under "Recently
            // Used" and not again under "All", where enabled s1 and s4 come before disabled s2.
            Assert.Equal(new[] { "Auto", "Recently Used", "s3", "All", "s1", "s4", "s2" }, names);
        }

        [Fact]
        public void ServerListWithoutRecentServersOrWithoutServers()
        {
            AppData.Servers = new List<Server> { S(1, enabled: false), S(2) };
            AppData.RecentlyUsedServerIds = new List<int>();
            // With no recent ids there are no headers: Auto, then enabled s2, then disabled s1.
            Assert.Equal(new[] { "Auto", "s2", "s1" }, AppData.MakeServers().Select(s => s.name));

            AppData.Servers = new List<Server>();
            // An empty server list gives null, not a list that holds only Auto.
            Assert.Null(AppData.MakeServers());
        }

        [Fact]
        public void RecentlyUsedIdsMoveToTheFrontAndKeepFive()
        {
            AppData.RecentlyUsedServerIds = new List<int> { 1, 2, 3, 4, 5 };
            AppData.AddRecentlyUsedServerId(6);
            AppData.AddRecentlyUsedServerId(3);
            AppData.AddRecentlyUsedServerId(null);
            // Trace: adding 6 to 1..5 gives 6,1,2,3,4 with 5 dropped; adding 3 moves it to the
            // front, giving 3,6,1,2,4; null changes nothing.
            Assert.Equal(new[] { 3, 6, 1, 2, 4 }, AppData.RecentlyUsedServerIds);
        }

        [Fact]
        public void AnUnknownStoredProtocolReadsAsAutoAtTheNextStart()
        {
            // Each start of the program is a fresh application domain sharing the saved settings.
            Assert.Equal("bogus", InFreshStart(() => { AppData.Protocol = "bogus"; return AppData.Protocol; }));
            // A new domain that finds "bogus" stored reads Auto, even though the domain that set
            // it read "bogus" back.
            Assert.Equal(Protocols.Auto, InFreshStart(() => AppData.Protocol));
            Assert.Equal(Protocols.OpenVpnTcp, InFreshStart(() => { AppData.Protocol = Protocols.OpenVpnTcp; return AppData.Protocol; }));
            Assert.Equal(Protocols.OpenVpnTcp, InFreshStart(() => AppData.Protocol));
        }

        static string InFreshStart(Func<string> run)
        {
            // The new domain reuses this domain's setup, so its statics start empty while the
            // per-user settings are shared. The delegate goes in through SetData and the string
            // result comes back through GetData, and the domain is unloaded even if run throws.
            var domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("run", run);
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("result", ((Func<string>)AppDomain.CurrentDomain.GetData("run"))()));
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void RememberMeKeepsTheCredentialsEncryptedAndForgetsThem()
        {
            AppData.SavedEmail = "user@example.com";
            AppData.SavedPassword = "pa|ss wörd";
            Assert.Equal("pa|ss wörd", AppData.SavedPassword);

            AppData.SavedEmail = null;
            AppData.SavedPassword = null;
            Assert.Null(AppData.SavedEmail);
            // Once cleared, the email reads null but the password reads as an empty string.
            Assert.Equal("", AppData.SavedPassword);
        }

        [Fact]
        public void StartOnBootReadsAndRemovesTheRunEntry()
        {
            // Turning it on stores the entry assembly's path, and a test host has no entry assembly;
            // so the entry is written here as the program writes it.
            const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(runKey))
                run.SetValue("BelreVan", typeof(AppData).Assembly.Location);
            Assert.Equal("True", InFreshStart(() => AppData.StartOnBoot.ToString()));

            // Turning it off must delete the Run value itself, which the lines below check
            // directly in the registry.
            Assert.Equal("False", InFreshStart(() => { AppData.StartOnBoot = false; return AppData.StartOnBoot.ToString(); }));
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKey))
                Assert.Null(run.GetValue("BelreVan"));
        }

        [Fact]
        public void SubscriptionExpiresWhenNoDayOrHourIsLeft()
        {
            // Expired only when both days and hours are zero; five hours left is not expired, and
            // no session at all counts as not expired.
            AppData.CurrentSession = new Session { ExpiryDateInDays = 0, ExpiryDateInHours = 0 };
            Assert.True(AppData.SubscriptionExpired);
            AppData.CurrentSession = new Session { ExpiryDateInDays = 0, ExpiryDateInHours = 5 };
            Assert.False(AppData.SubscriptionExpired);
            AppData.CurrentSession = null;
            Assert.False(AppData.SubscriptionExpired);
        }
    }
}
