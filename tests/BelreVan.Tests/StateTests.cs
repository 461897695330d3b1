/*
 * Checks the static OpenVpnState and IkeVpnState listener hubs and their IsVPNActive rules. One
 * class implements both listener interfaces and records the state names into one list, so the
 * order of deliveries across both hubs can be asserted at once.
 */
using System.Collections.Generic;
using BelreVan.Service;
using DotRas;
using Xunit;

namespace BelreVan.Tests
{
    public class StateTests : OpenVpnState.IStateListener, IkeVpnState.IStateListener
    {
        readonly List<string> _calls = new List<string>();

        void OpenVpnState.IStateListener.UpdateState(string state, string logMessage) => _calls.Add(state);

        void IkeVpnState.IStateListener.UpdateState(RasConnectionState state, string logMessage) => _calls.Add(state.ToString());

        [Fact]
        public void AListenerGetsTheLastStateOnceWhenAddedAndNothingAfterRemoval()
        {
            // Trace: WAIT is set, and the first Add delivers WAIT. The second Add of the same
            // listener delivers nothing. After removal, EXITING is not seen. On the IKE side, Add
            // delivers Authenticate and Disconnected is not seen.
            OpenVpnState.UpdateState("WAIT", "");
            OpenVpnState.AddStateListener(this);
            OpenVpnState.AddStateListener(this);
            OpenVpnState.RemoveStateListener(this);
            OpenVpnState.UpdateState("EXITING", "");

            IkeVpnState.UpdateState(RasConnectionState.Authenticate, "");
            IkeVpnState.AddStateListener(this);
            IkeVpnState.RemoveStateListener(this);
            IkeVpnState.UpdateState(RasConnectionState.Disconnected, "");

            Assert.Equal(new[] { "WAIT", "Authenticate" }, _calls);
        }

        [Theory]
        [InlineData("CONNECTING", true)]
        [InlineData("CONNECTED", true)]
        [InlineData("NOPROCESS", false)]
        [InlineData("ERROR", false)]
        [InlineData("EXITING", false)]
        public void OpenVpnIsActiveUnlessStoppedOrFailed(string state, bool active)
        {
            OpenVpnState.UpdateState(state, "");
            Assert.Equal(active, OpenVpnState.IsVPNActive());
            // The state is static, so it is put back to NOPROCESS for the other tests.
            OpenVpnState.UpdateState("NOPROCESS", "");
        }

        [Fact]
        public void IkeIsActiveInEveryStateButDisconnected()
        {
            IkeVpnState.UpdateState(RasConnectionState.OpenPort, "");
            Assert.True(IkeVpnState.IsVPNActive());
            IkeVpnState.UpdateState(RasConnectionState.Disconnected, "");
            Assert.False(IkeVpnState.IsVPNActive());
        }
    }
}
