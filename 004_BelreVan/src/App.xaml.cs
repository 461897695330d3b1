/*
 * Makes sure the app runs elevated and as a single instance, then initializes the IKEv2, OpenVPN
 * and Shadowsocks services, clears any leftover kill switch and turns off smart name resolution.
 * It listens to both the IKEv2 and OpenVPN state streams but reacts only to the one matching the
 * selected protocol. Each raw state is mapped to one of four tray states: connecting, connected,
 * disconnected or error. Tray updates are marshalled to the UI thread, and on exit everything
 * started here is torn down unless the process quit before starting anything.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using BelreVan.Service;
using BelreVan.Util;

namespace BelreVan
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IkeVpnState.IStateListener, OpenVpnState.IStateListener
    {
        /// <summary>
        /// Also used as the mutex name, so any later launch that opens the same name sees that it
        /// already exists.
        /// </summary>
        private const String AppName = "BelreVan";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Kept in a static field so the mutex stays referenced, and therefore held, for the whole
        /// life of the process rather than being collected early.
        /// </summary>
        private static Mutex _mutex = null;
        /// <summary>
        /// Set only on the two early-shutdown paths, where no service was initialized, so
        /// Application_Exit skips teardown of things never started.
        /// </summary>
        private Boolean _explicitExit = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // restart as administrator if necessary
            if (!IsRunningAsAdministrator())
            {
                Logger.Info("BelreVan {0} is running with limited permissions, restarting with administrative priviliges.", Assembly.GetExecutingAssembly().GetName().Version);

                // The "runas" verb needs UseShellExecute and raises the elevation prompt; the new
                // process repeats this whole startup as administrator.
                new Process()
                {
                    StartInfo =
                    {
                        FileName = Process.GetCurrentProcess().MainModule.FileName,
                        WorkingDirectory  = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                }.Start();

                _explicitExit = true;
                // This limited copy ends here and leaves the work to the elevated copy, so it
                // never reaches the mutex check below.
                Current.Shutdown();
                return;
            }


            // check single (only on admin, second non-admin process would silently die on admin)
            Boolean createdNew;
            // With initiallyOwned true, only the creator of the mutex owns it; if the name already
            // exists, createdNew comes back false.
            _mutex = new Mutex(true, AppName, out createdNew);
            if (!createdNew)
            {
                Logger.Info("Another instance of BelreVan is already running, closing current one.");
                _explicitExit = true;
                MessageBox.Show("BelreVan is already running", AppName);
                Current.Shutdown();
                return;
            }

            // more info about host
            Logger.Info("BelreVan {0} started.", Assembly.GetExecutingAssembly().GetName().Version);
            Logger.Info("OS Version: {0}", Environment.OSVersion);

            // catch exceptions outside the main thread
            AppDomain.CurrentDomain.UnhandledException +=
                CurrentDomain_UnhandledException;

            // safe cleanup (in case the last run crashed)
            KillSwitch.Disable();

            // The services are initialized before any listener is registered, so no state callback
            // reaches this class during their setup.
            IkeVpnService.Instance.Initialize();
            OpenVpnService.Instance.Initialize();
            ShadowsocksService.Instance.Initialize();

            // Puts the tray in the gray disconnected state before any service events arrive.
            StateDisconnected();

            IkeVpnState.AddStateListener(this);
            OpenVpnState.AddStateListener(this);

            // Paired with RestoreInitialSmartNameResolution in Application_Exit.
            NetworkFeaturesManager.Instance.DisableSmartNameResolution();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; this handler does not stop the process from terminating.
            Logger.Error(e.ExceptionObject.ToString(), "CurrentDomain.UnhandledException");
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Listeners are removed before the tunnels stop, so the state changes caused by
            // stopping never reach the tray, which is closed last.
            if (!_explicitExit)
            {
                ShadowsocksService.Instance.StopShadowsocks();
                KillSwitch.Disable();

                IkeVpnState.RemoveStateListener(this);
                OpenVpnState.RemoveStateListener(this);

                IkeVpnService.Instance.Stop();
                OpenVpnService.Instance.StopOpenVpn();

                NetworkFeaturesManager.Instance.RestoreInitialSmartNameResolution();
                TrayIcon.Close();
            }
        }

        public static Boolean IsRunningAsAdministrator()
        {
            // Under UAC, an administrator account running with a non-elevated token is not in this
            // role, so this returns false and triggers the restart.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(
                WindowsBuiltInRole.Administrator);
        }

        private void StateConnecting()
        {
            // Invoke blocks the calling thread until the UI thread has run the update, because
            // state callbacks may come from other threads.
            Current.Dispatcher.Invoke(() =>
            {
                TrayIcon.ChangeState("logo_yellow.ico", "BelreVan is connecting", false, false);
            });
        }

        private void StateConnected()
        {
            Current.Dispatcher.Invoke(() =>
            {
                // The server name is read when Connected arrives, and each Connected event adds
                // that server to the recent list again.
                TrayIcon.ChangeState("logo_green.ico", "BelreVan connected to " + AppData.SelectedServer.name, true, false);
                AppData.AddRecentlyUsedServerId(AppData.SelectedServer.id);
            });
        }

        private void StateDisconnected()
        {
            Current.Dispatcher.Invoke(() =>
            {
                TrayIcon.ChangeState("logo_gray.ico", "BelreVan disconnected", false, true);
            });
        }

        private void StateError()
        {
            Current.Dispatcher.Invoke(() =>
            {
                TrayIcon.ChangeState("logo_red.ico", "BelreVan error", false, true);
            });
        }

        void IkeVpnState.IStateListener.UpdateState(DotRas.RasConnectionState state, String logMessage)
        {
            // Events from a protocol that is not selected are dropped, so a background IKEv2
            // change cannot overwrite the OpenVPN tray state.
            if (AppData.Protocol != Protocols.IkeV2)
                return;

            // Any state not listed below falls through without changing the tray.
            switch (state)
            {
                case DotRas.RasConnectionState.OpenPort:
                case DotRas.RasConnectionState.PortOpened:
                case DotRas.RasConnectionState.ConnectDevice:
                case DotRas.RasConnectionState.DeviceConnected:
                case DotRas.RasConnectionState.AllDevicesConnected:
                case DotRas.RasConnectionState.Authenticate:
                case DotRas.RasConnectionState.AuthNotify:
                case DotRas.RasConnectionState.AuthRetry:
                case DotRas.RasConnectionState.AuthCallback:
                case DotRas.RasConnectionState.AuthChangePassword:
                case DotRas.RasConnectionState.AuthLinkSpeed:
                case DotRas.RasConnectionState.AuthAck:
                case DotRas.RasConnectionState.ReAuthenticate:
                case DotRas.RasConnectionState.Authenticated:
                case DotRas.RasConnectionState.PrepareForCallback:
                case DotRas.RasConnectionState.WaitForModemReset:
                case DotRas.RasConnectionState.WaitForCallback:
                case DotRas.RasConnectionState.Projected:
                case DotRas.RasConnectionState.StartAuthentication:
                case DotRas.RasConnectionState.CallbackComplete:
                case DotRas.RasConnectionState.LogOnNetwork:
                case DotRas.RasConnectionState.SubEntryConnected:
                case DotRas.RasConnectionState.SubEntryDisconnected:
                case DotRas.RasConnectionState.ApplySettings:
                    StateConnecting();
                    break;
                // For example, Authenticate and then Connected turn the tray yellow and then
                // green, and the kill switch is opened for the tunnel only after Connected.
                case DotRas.RasConnectionState.Connected:
                    StateConnected();
                    // The kill switch admits the tunnel adapter by the name "BelreVan IKEv2", and
                    // only once the connection is established.
                    if (AppData.KillSwitchEnabled)
                        KillSwitch.PermitInterface(NetworkManager.GetNetworkIndex("BelreVan IKEv2"));
                    break;
                case DotRas.RasConnectionState.Disconnected:
                    StateDisconnected();
                    break;
                case DotRas.RasConnectionState.Interactive:
                case DotRas.RasConnectionState.RetryAuthentication:
                case DotRas.RasConnectionState.CallbackSetByCaller:
                case DotRas.RasConnectionState.PasswordExpired:
                case DotRas.RasConnectionState.InvokeEapUI:
                    StateError();
                    break;
            }
        }

        /// <summary>
        /// The state names are compared as exact, case-sensitive strings, so "connected" in lower
        /// case would match no case and leave the tray as it is.
        /// </summary>
        void OpenVpnState.IStateListener.UpdateState(String state, String logMessage)
        {
            if (AppData.Protocol != Protocols.OpenVpnUdp && AppData.Protocol != Protocols.OpenVpnTcp)
                return;

            switch (state)
            {
                // NONETWORK, WAIT and RECONNECTING count as still connecting rather than as
                // errors.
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
                    StateConnecting();
                    break;
                case "CONNECTED":
                    StateConnected();
                    break;
                // EXITING and NOPROCESS are shown as a plain disconnect, not as an error.
                case "DISCONNECTED":
                case "EXITING":
                case "NOPROCESS":
                    StateDisconnected();
                    break;
                // Only the exact "ERROR" state turns the tray red.
                case "ERROR":
                    StateError();
                    break;
            }
        }
    }
}
