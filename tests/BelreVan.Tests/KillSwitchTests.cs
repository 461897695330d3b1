/*
 * Tests KillSwitch.Enable and Disable by reading back the filter list written to filters.xml. Each
 * test gets a fresh temporary working directory, which is removed in Dispose. The constructor puts
 * known API and shadow server addresses into the static AppData, and each test sets the server
 * list, so the permit filters can be matched to those addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BelreVan.Model;
using Xunit;

namespace BelreVan.Tests
{
    /// <summary>Through the KillSwitch.dll stand-in, which keeps its filters in filters.xml in the working directory.</summary>
    public class KillSwitchTests : IDisposable
    {
        readonly string _previousDirectory = Directory.GetCurrentDirectory();
        readonly string _directory = Path.Combine(Path.GetTempPath(), "killswitch-" + Guid.NewGuid());

        public KillSwitchTests()
        {
            Directory.CreateDirectory(_directory);
            Directory.SetCurrentDirectory(_directory);
            AppData.ApiServerAddress = "203.0.113.10";
            AppData.ShadowServer = new ShadowServer { ip = "198.51.100.9" };
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Keeps only the descriptions of items named "DravirioKillSwitch", in file order. Load
        /// throws if filters.xml does not exist.
        /// </summary>
        static List<string> Filters() => XElement.Load("filters.xml").Element("filters").Elements("item")
            .Where(item => (string)item.Element("displayData").Element("name") == "DravirioKillSwitch")
            .Select(item => (string)item.Element("displayData").Element("description")).ToList();

        [Fact]
        public void EnablePermitsWhatTheVpnNeedsThenBlocksAndDisableRemovesEveryFilter()
        {
            AppData.Servers = new List<Server> { new Server { ip = "198.51.100.1" }, new Server { ip = "198.51.100.2" } };

            KillSwitch.Enable();

            var filters = Filters();
            Assert.Equal(12, filters.Count);
            Assert.Equal("Permit DHCP", filters.First());
            Assert.Contains("Permit 127.0.0.1/255.255.255.255", filters);
            Assert.Contains("Permit 172.16.0.0/255.240.0.0", filters);
            Assert.Contains("Permit 203.0.113.10/255.255.255.255", filters);
            Assert.Contains("Permit 198.51.100.2/255.255.255.255", filters);
            Assert.Contains("Permit 198.51.100.9/255.255.255.255", filters);
            Assert.Equal("Block all", filters.Last());

            KillSwitch.Disable();

            Assert.Empty(Filters());
        }

        [Fact]
        public void EnableWithoutAServerListNeverBlocks()
        {
            AppData.Servers = null;
            // With Servers null, Enable must throw without leaving a blocking filter. Because
            // Filters() loads filters.xml, the file must still exist after the failed call.
            Assert.ThrowsAny<Exception>(() => KillSwitch.Enable());
            Assert.DoesNotContain("Block all", Filters());
        }
    }
}
