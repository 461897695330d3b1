/*
 * Calls the client's DravirioAPI methods against the local API server that the "api" fixture runs,
 * with accounts from its data.json. It checks the parsed results and the AppData state they lead
 * to. The last two tests also drive OpenVpnState and watch AppViewModel.ExternalIp.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BelreVan.Model;
using BelreVan.Service;
using Xunit;

namespace BelreVan.Tests
{
    /// <summary>The client's API calls against the API server stand-in; accounts are in stubs/DravirioApi/data.json.</summary>
    [Collection("api")]
    public class DravirioApiTests
    {
        readonly ApiServerFixture _api;

        public DravirioApiTests(ApiServerFixture api)
        {
            _api = api;
            // xUnit makes a new instance for each test, so this resets the address that the
            // unreachable-server test points at a closed port.
            AppData.ApiServerAddress = "127.0.0.1:" + api.Port;
        }

        /// <summary>Signs in as Login does and keeps the session it builds.</summary>
        static async Task<Authentication> SignIn(string email, string password)
        {
            var authentication = await DravirioAPI.GetAuthentication(email, password);
            AppData.CurrentSession = new Session
            {
                Email = email, Password = password, ExpiryDate = authentication.expiry_date,
                ExpiryDateInHours = authentication.expiry_date_in_hours, ExpiryDateInDays = authentication.expiry_date_in_days,
                PlanName = authentication.plan_Name, PlanKey = authentication.plan_key
            };
            return authentication;
        }

        [Fact]
        public async Task SignInOfAnUnpaidAccountIsExpiredAndLoadsBothServerLists()
        {
            var authentication = await SignIn("free@example.com", "secret-2");
            // The server answers every unpaid account with code 3 and zero days and hours left, so
            // the session counts as expired.
            Assert.Equal(3, authentication.error_code);
            Assert.True(AppData.SubscriptionExpired);

            var servers = await DravirioAPI.GetServerList("free@example.com", "secret-2");
            var shadowServers = await DravirioAPI.GetShadowServerList("free@example.com", "secret-2");
            Assert.Equal(new[] { "Netherlands", "Germany", "Japan" }, servers.Select(s => s.name));
            Assert.Equal("UDP", servers[0].config[0].protocol);
            Assert.Equal(8388, shadowServers[0].port);
        }

        [Fact]
        public async Task APaidAccountSignsInWithDaysLeft()
        {
            // Paid for 10 days and an hour: the server's (int)TotalDays gives 10, and the extra
            // hour keeps it from dropping to 9 after the seconds MakePaid drops and the time the
            // call takes.
            _api.MakePaid("user@example.com", DateTime.UtcNow.AddDays(10).AddHours(1));

            var authentication = await SignIn("user@example.com", "secret-1");

            Assert.Equal(0, authentication.error_code);
            Assert.Equal(10, AppData.CurrentSession.ExpiryDateInDays);
            Assert.False(AppData.SubscriptionExpired);
        }

        /// <summary>
        /// A wrong password and an unknown email both get code 1, because the server does not tell
        /// them apart; an account that is not activated gets code 4. The client is expected to
        /// return a parsed object for these 401 answers.
        /// </summary>
        [Theory]
        [InlineData("user@example.com", "wrong", 1)]
        [InlineData("nobody@example.com", "secret-1", 1)]
        [InlineData("new@example.com", "secret-3", 4)]
        public async Task SignInIsRefusedWithTheReason(string email, string password, int errorCode)
        {
            var authentication = await DravirioAPI.GetAuthentication(email, password);
            Assert.Equal(errorCode, authentication.error_code);
        }

        [Fact]
        public async Task ProfileGetsTheAccountsDataUsage()
        {
            var usage = await DravirioAPI.GetDataUsage("free@example.com", "secret-2");
            Assert.False(usage.error);
            Assert.Equal(10737418240L, usage.rad_usage);
            Assert.Equal(usage.data_quota, usage.rad_usage);

            Assert.True((await DravirioAPI.GetDataUsage("free@example.com", "wrong")).error);
        }

        [Fact]
        public async Task HomeDownloadsTheOpenVpnProfileOfTheServer()
        {
            var server = (await DravirioAPI.GetServerList("user@example.com", "secret-1"))[1];
            // Picks the one config entry whose protocol, with "OpenVPN " in front, equals the TCP
            // protocol setting.
            var config = server.config.Single(c => "OpenVPN " + c.protocol == Protocols.OpenVpnTcp);

            // The URL in the list names the service's own host, which is swapped for the local
            // address so that the download reaches this server.
            var content = await DravirioAPI.GetServerConfig(config.url.Replace("api.vpnservice.example", AppData.ApiServerAddress));

            // For TCP the server writes proto tcp-client and port 443; for UDP it writes proto udp
            // and port 1194.
            Assert.Contains("proto tcp-client", content);
            Assert.Contains("remote " + server.address + " 443", content);
        }

        [Theory]
        [InlineData("1.0.0.0", true)]
        [InlineData("1.1.0", false)]
        public async Task UpdateCheckReportsANewerVersion(string version, bool newer)
        {
            var info = await DravirioAPI.GetUpdateInfo("user@example.com", "secret-1", "windows", version);
            Assert.Equal(newer, info.update_available);
            Assert.Equal("1.1.0", info.version);
        }

        [Fact]
        public async Task ThePublicIpIsLookedUpOnceOpenVpnIsConnected()
        {
            await SignIn("user@example.com", "secret-1");
            AppData.Protocol = Protocols.Auto;
            // As the Dashboard registers it once signed in.
            OpenVpnState.AddStateListener(AppData.AppViewModel);
            try
            {
                AppData.Protocol = Protocols.OpenVpnUdp;
                // The waiter is attached before the state change so the lookup's result cannot be
                // missed; the server reports the caller's address, which here is loopback.
                var ip = NextExternalIp();
                OpenVpnState.UpdateState("CONNECTED", "SUCCESS");
                Assert.Equal("127.0.0.1", await ip);
            }
            finally
            {
                // The listener, VPN state and protocol are statics that outlive the test, so they
                // are reset here.
                OpenVpnState.RemoveStateListener(AppData.AppViewModel);
                OpenVpnState.UpdateState("NOPROCESS", "");
                AppData.Protocol = Protocols.Auto;
            }
        }

        [Fact]
        public async Task AnUnreachableServerGivesNullAndThePublicIpFallsBackToTheConnectedServer()
        {
            await SignIn("user@example.com", "secret-1");
            AppData.Servers = await DravirioAPI.GetServerList("user@example.com", "secret-1");
            AppData.SelectedServerId = 2;
            // Port 1 on loopback has no listener, so each API call below fails to connect and is
            // expected to return null.
            AppData.ApiServerAddress = "127.0.0.1:1";

            Assert.Null(await DravirioAPI.GetAuthentication("user@example.com", "secret-1"));
            Assert.Null(await DravirioAPI.GetShadowServerList("user@example.com", "secret-1"));

            AppData.Protocol = Protocols.OpenVpnUdp;
            OpenVpnState.UpdateState("CONNECTED", "");
            var ip = NextExternalIp();
            // Here the state is already connected when the listener is added, and the test expects
            // the address of the selected server 2 rather than one from the API.
            OpenVpnState.AddStateListener(AppData.AppViewModel);
            try
            {
                Assert.Equal("198.51.100.12", await ip);
            }
            finally
            {
                OpenVpnState.RemoveStateListener(AppData.AppViewModel);
                OpenVpnState.UpdateState("NOPROCESS", "");
                AppData.Protocol = Protocols.Auto;
            }
        }

        /// <summary>The next public IP the view model settles on after "Loading...".</summary>
        static Task<string> NextExternalIp()
        {
            var settled = new TaskCompletionSource<string>();
            PropertyChangedEventHandler handler = null;
            // The handler starts as null so the lambda can unsubscribe itself after the first
            // value other than "Loading...".
            handler = (s, e) =>
            {
                if (AppData.AppViewModel.ExternalIp == "Loading...") return;
                AppData.AppViewModel.PropertyChanged -= handler;
                settled.TrySetResult(AppData.AppViewModel.ExternalIp);
            };
            AppData.AppViewModel.PropertyChanged += handler;
            // Gives up after 15 seconds with "timed out", so the assert fails with that text
            // instead of hanging.
            return Task.WhenAny(settled.Task, Task.Delay(15000)).ContinueWith(t => settled.Task.IsCompleted ? settled.Task.Result : "timed out");
        }
    }
}
