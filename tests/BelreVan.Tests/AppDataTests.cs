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

            var names = AppData.Make_Servers().Select(s => s.name);

            Assert.Equal(new[] { "Auto", "Recently Used", "s3", "All", "s1", "s4", "s2" }, names);
        }
    }
}
