/*
 * Holds the external IP address shown to the user and refreshes it when the selected VPN tunnel
 * reaches a settled state. It receives both IKEv2 dial-up states and OpenVPN state strings, but
 * each handler ignores events unless its protocol is the one selected in AppData. Settled states
 * start an asynchronous lookup through the remote API, while handshake and setup states leave the
 * shown address unchanged. Every change to ExternalIp raises PropertyChanged so that bound views
 * update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using DotRas;
using BelreVan.Model;
using BelreVan.Service;

namespace BelreVan.ViewModel
{
    public class AppViewModel : INotifyPropertyChanged, IkeVpnState.IStateListener, OpenVpnState.IStateListener
    {

        private string _externalIp;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the new value equals
        /// the old one.
        /// </summary>
        public string ExternalIp
        {
            get { return _externalIp; } 
            set
            {
                _externalIp = value;
                OnPropertyChanged(nameof(ExternalIp));
            }
        }
        
        public AppViewModel()
        {
            // This placeholder stays until the first settled tunnel state starts a lookup.
            ExternalIp = "Loading...";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call means raising the event is harmless when nothing has
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        void IkeVpnState.IStateListener.UpdateState(RasConnectionState state, string logMessage)
        {
            // Events for a protocol that is not selected are dropped, so only the active tunnel
            // can start a refresh.
            if (AppData.Protocol != Protocols.IkeV2) return;
            // Port, device and authentication steps return without a lookup. Connected,
            // disconnected and the states that wait on the caller each refresh the address. Any
            // state not listed reaches default and is ignored.
            switch (state) {
                case RasConnectionState.OpenPort:
                case RasConnectionState.PortOpened:
                case RasConnectionState.ConnectDevice:
                case RasConnectionState.DeviceConnected:
                case RasConnectionState.AllDevicesConnected:
                case RasConnectionState.Authenticate:
                case RasConnectionState.AuthNotify:
                case RasConnectionState.AuthRetry:
                case RasConnectionState.AuthCallback:
                case RasConnectionState.AuthChangePassword:
                    return;
                case RasConnectionState.Connected:
                    UpdateExternalIp();
                    break;
                case RasConnectionState.Disconnected:
                    UpdateExternalIp();
                    break;
                case RasConnectionState.Interactive:
                    UpdateExternalIp();
                    break;
                case RasConnectionState.RetryAuthentication:
                    UpdateExternalIp();
                    break;
                case RasConnectionState.CallbackSetByCaller:
                    UpdateExternalIp();
                    break;
                case RasConnectionState.PasswordExpired:
                    UpdateExternalIp();
                    break;
                case RasConnectionState.InvokeEapUI:
                    UpdateExternalIp();
                    break;
                default:
                    return;
            }
        }
     
        void OpenVpnState.IStateListener.UpdateState(string state, string logMessage)
        {
            if ((AppData.Protocol != Protocols.OpenVpnUdp) && (AppData.Protocol != Protocols.OpenVpnTcp)) return;
            // State strings that are not listed fall through the switch without a refresh.
            switch (state) {
                case "CONNECTING":
                case "NONETWORK": 
                case "WAIT":
                case "RESOLVE":
                case "TCP_CONNECT":
                case "RECONNECTING":
                case "AUTH":
                case "GET_CONFIG":
                case "ASSIGN_IP":
                case "ADD_ROUTES":
                    return;
                case "CONNECTED":
                    UpdateExternalIp();
                    break;
                case "DISCONNECTED":
                case "EXITING":
                case "NOPROCESS":
                    UpdateExternalIp();
                    break;
                case "ERROR":
                    UpdateExternalIp();
                    break;
            }
        }

        // Counts the lookups, so that only the latest one sets the address.
        private int _externalIpLookups;

        private async void UpdateExternalIp()
        {
            // The placeholder is shown again at the start of every lookup.
            ExternalIp = "Loading...";
            var lookup = Interlocked.Increment(ref _externalIpLookups);
            RemoteAddress remoteAddress = await DravirioAPI.GetRemoteAddress(AppData.CurrentSession.Email, AppData.CurrentSession.Password);
            // For example, lookups 1 and 2 start in turn. If lookup 1 finishes after lookup 2 has
            // begun, the counter reads 2, so lookup 1 returns and cannot overwrite lookup 2's
            // address.
            if (lookup != _externalIpLookups)
            {
                return;
            }
            // If the API returns null, the selected server's ip is shown only while the active
            // tunnel reports connected. Otherwise ExternalIp keeps the placeholder.
            if (remoteAddress != null)
            {
                ExternalIp = remoteAddress.remote_address;
            }
            else if((AppData.Protocol == Protocols.IkeV2 && IkeVpnState.GetState() == RasConnectionState.Connected) || (AppData.Protocol == Protocols.OpenVpnUdp || AppData.Protocol == Protocols.OpenVpnTcp) && OpenVpnState.GetState().Equals("CONNECTED"))
            {
                ExternalIp = AppData.SelectedServer.ip;
            }
        }
    }
}
