/*
 * Tests OpenVpnManagement against a fake management interface. A TcpListener on loopback port 1337
 * plays OpenVPN: it sends protocol lines and reads back the commands the client writes. The test
 * class registers as a state listener and records "state:message" pairs, so the states the client
 * derives from >STATE and >FATAL lines can be checked along with IsVPNActive. The OpenVpnState
 * listeners and state are static, so tests that change them remove the listener and reset the
 * state in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelreVan.Service;
using Xunit;

namespace BelreVan.Tests
{
    public class OpenVpnManagementTests : OpenVpnState.IStateListener
    {
        readonly List<string> _states = new List<string>();

        void OpenVpnState.IStateListener.UpdateState(string state, string logMessage) => _states.Add(state + ":" + logMessage);

        [Fact]
        public void AnswersThePasswordQueryAndPassesStatesAndAFatalToTheListeners()
        {
            var peer = new TcpListener(IPAddress.Loopback, 1337);
            peer.Start();
            OpenVpnState.AddStateListener(this);
            try
            {
                // The credentials test escaping. The expected commands show the backslash doubled,
                // the quote escaped with a backslash and the newline dropped.
                var session = new OpenVpnManagement().Connect(@"dom\user", "p\"w\nx");
                using var client = peer.AcceptTcpClient();
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };

                writer.WriteLine(">PASSWORD:Need 'Auth' username/password");
                var commands = new List<string>();
                // Answering the password prompt gives exactly five lines: the three "on all"
                // subscriptions, then username, then password.
                for (var i = 0; i < 5; i++) commands.Add(reader.ReadLine());
                writer.WriteLine(">STATE:1700000000,CONNECTED,SUCCESS,10.8.0.6,198.51.100.1");
                writer.WriteLine(">FATAL:cannot allocate TUN/TAP dev");
                // Closing the socket is what ends the session that Wait observes.
                client.Close();
                Assert.True(session.Wait(5000));

                Assert.Equal(new[] { "state on all", "echo on all", "log on all",
                    @"username 'Auth' ""dom\\user""", @"password 'Auth' ""p\""wx""" }, commands);
                // Only the last two entries are compared, because adding a listener can deliver
                // the current state first, as StateTests shows. The FATAL line arrives as state
                // ERROR.
                Assert.Equal(new[] { "CONNECTED:SUCCESS,10.8.0.6,198.51.100.1", "ERROR:cannot allocate TUN/TAP dev" }, _states.GetRange(_states.Count - 2, 2));
                Assert.False(OpenVpnState.IsVPNActive());
            }
            finally
            {
                OpenVpnState.RemoveStateListener(this);
                peer.Stop();
            }
        }

        [Fact]
        public void WaitsForTheManagementPortThatOpenVpnOpensAMomentAfterItStarts()
        {
            var session = new OpenVpnManagement().Connect("user", "pw");
            // Connect starts 1.2 s before anything listens, so the client has to keep retrying the
            // port.
            Thread.Sleep(1200);
            var peer = new TcpListener(IPAddress.Loopback, 1337);
            peer.Start();
            try
            {
                var accept = peer.AcceptTcpClientAsync();
                Assert.True(accept.Wait(5000));
                accept.Result.Close();
                Assert.True(session.Wait(5000));
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void AManagementPortThatNeverOpensEndsInTheErrorState()
        {
            OpenVpnState.AddStateListener(this);
            try
            {
                // With nothing ever listening, the session gives up within 20 s and reports ERROR.
                Assert.True(new OpenVpnManagement().Connect("user", "pw").Wait(20000));
                Assert.StartsWith("ERROR:", _states[_states.Count - 1]);
                Assert.False(OpenVpnState.IsVPNActive());
            }
            finally
            {
                OpenVpnState.RemoveStateListener(this);
                // Resets the shared static state so later tests do not start from ERROR.
                OpenVpnState.UpdateState("NOPROCESS", "");
            }
        }

        [Fact]
        public void DisposingTheServiceBeforeOpenVpnEverStartedStillReleasesIt()
        {
            var service = OpenVpnService.Instance;
            var connectedTime = service.ConnectedTime;

            service.Dispose();
            OpenVpnState.UpdateState("CONNECTED", "");
            OpenVpnState.UpdateState("NOPROCESS", "");

            // After Dispose, a CONNECTED then NOPROCESS pair leaves ConnectedTime unchanged, so
            // the disposed singleton no longer reacts to state updates.
            Assert.Equal(connectedTime, service.ConnectedTime);
        }
    }
}
