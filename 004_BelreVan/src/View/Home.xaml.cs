/*
 * Drives the home screen of a VPN client: it shows the chosen server, starts and stops IKEv2 or
 * OpenVPN tunnels, and mirrors their state in five buttons, of which each state method leaves
 * exactly one visible. A connect click may first race pings to pick a server (GetFastestServer),
 * then StartVPN may probe ports to turn an Auto protocol into a concrete one before handing off to
 * IkeVpnService or OpenVpnService. Those services report back through the static IkeVpnState and
 * OpenVpnState classes, whose UpdateState callbacks map each reported state onto StateConnecting,
 * StateConnected, StateDisconnected, StateDisconnecting or StateError. Every state method runs on
 * the UI thread and starts or stops two System.Timers timers, one animating the busy button and
 * one refreshing the connection duration. Listeners are added on Loaded and removed on Unloaded,
 * so the page only follows tunnel state while it is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DotRas;
using BelreVan.Model;
using BelreVan.Service;
using BelreVan.Util;

namespace BelreVan.View
{
    public partial class Home : Page, OpenVpnState.IStateListener, IkeVpnState.IStateListener
    {
        /// <summary>
        /// Tick counter for the busy-button animation, taken modulo 14 to pick a frame; nothing
        /// here resets it, so each new animation resumes mid-cycle.
        /// </summary>
        private int _connectingStep;
        /// <summary>
        /// Busy-button animation timer, shared by the connecting and disconnecting states; null
        /// means no animation, and every state method checks for null before creating or tearing it
        /// down.
        /// </summary>
        private Timer _connectingTimer;
        /// <summary>
        /// One-second timer that refreshes the duration text while connected; null while stopped so
        /// StartDurationTimer can tell whether one already runs.
        /// </summary>
        private Timer _durationTimer;
        /// <summary>
        /// Per-server wait in GetFastestServer; a server that has not replied by then gets a
        /// non-success reply and ranks last.
        /// </summary>
        private const int PingTimeoutInMilliseconds = 5000;

        /// <summary>
        /// The data context is the shared view model, so XAML bindings on this page resolve against
        /// AppData.AppViewModel.
        /// </summary>
        public Home()
        {
            InitializeComponent();
            DataContext = AppData.AppViewModel;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var selectedServer = AppData.SelectedServer;

            // With no server chosen the page shows "Auto" and clears the flag; ConnectButton_Click
            // will then pick a server by ping.
            if (selectedServer is null)
            {
                ServerNameText.Text = "Auto";

                ServerFlagImage.Source = null;
            }
            else
            {
                ServerNameText.Text = selectedServer.name;

                Images.SetCountryImageUri(ServerFlagImage, selectedServer.country_code);
            }

            // The disconnected layout is applied before the listeners are added and only when
            // neither tunnel is active; with a tunnel up, the buttons are left for the listener
            // callbacks to set.
            if (!IkeVpnState.IsVPNActive() && !OpenVpnState.IsVPNActive()) 
            {
                StateDisconnected();
            }

            IkeVpnState.AddStateListener(this);
            OpenVpnState.AddStateListener(this);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            IkeVpnState.RemoveStateListener(this);
            OpenVpnState.RemoveStateListener(this);

            // The timers stop with the listeners; the state that re-adding them on Loaded brings
            // starts them again.
            StopDurationTimer();
            if (_connectingTimer is not null)
            {
                _connectingTimer.Elapsed -= ConnectingTimerEvent;
                _connectingTimer.Enabled = false;
                _connectingTimer = null;
            }
        }

        /// <summary>
        /// Only the service matching AppData.Protocol is checked, so an active tunnel of the other
        /// protocol does not block opening the server list.
        /// </summary>
        private void ArrowButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (AppData.Protocol == Protocols.IkeV2 && IkeVpnState.IsVPNActive())
            {
                DialogManager.ShowDisconnectDialog("VPN Connection Setting Change", "Please disconnect the VPN connection first before making changes to the VPN connection setting.");
                return;
            }

            if (AppData.Protocol == Protocols.OpenVpnUdp || AppData.Protocol == Protocols.OpenVpnTcp)
            {
                if (OpenVpnState.IsVPNActive())
                {
                    DialogManager.ShowDisconnectDialog("VPN Connection Setting Change", "Please disconnect the VPN connection first before making changes to the VPN connection setting.");
                    return;
                }
            }

            // The null-conditional call makes the click do nothing when the page is not hosted in
            // a navigation container.
            NavigationService?.Navigate(new Servers());
        }

        public async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // While the subscription is expired, clicking connect does nothing, and so does a
            // second click (the tray's Connect too) while the page is already connecting.
            if (AppData.SubscriptionExpired || ConnectingButton.Visibility == Visibility.Visible) return;

            // A null server means "Auto": a server is chosen by ping first, then the normal
            // StartVPN path follows.
            var selectedServer = AppData.SelectedServer;

            if (selectedServer is null) 
            {
                // Showing the busy button here also arms the guard above, so repeated clicks are
                // ignored during the ping race, which can last up to the ping timeout.
                StateConnecting("Selecting best server...");
                // Sets the green image at once; the animation timer replaces it on its next image
                // frame.
                ConnectingImage.ImageSource = new BitmapImage(new Uri(Images.GetImageUri("btn_connect_green"), UriKind.RelativeOrAbsolute));

                selectedServer = await GetFastestServer();
                if (selectedServer is null)
                {
                    // GetFastestServer returns null only when there is no candidate server at all,
                    // which ends in the error state.
                    StateError();
                    return;
                }

                // Storing the id keeps the chosen server for later use; the name and flag are
                // updated by hand because Page_Loaded showed "Auto".
                AppData.SelectedServerId = selectedServer.id;

                ServerNameText.Text = selectedServer.name;
                Images.SetCountryImageUri(ServerFlagImage, selectedServer.country_code);
            }

            StartVPN(selectedServer);
        }

        /// <summary>
        /// Clicking the busy button cancels an attempt in progress through the same StopVPN path as
        /// disconnect.
        /// </summary>
        public void ConnectingButton_Click(object sender, RoutedEventArgs e)
        {
            StopVPN();
        }

        public void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            StopVPN();
        }

        public void DisconnectingButton_Click(object sender, RoutedEventArgs e)
        {
            StopVPN();
        }

        /// <summary>
        /// A retry from the error state goes through the full connect path, including the
        /// subscription and busy checks and the server selection.
        /// </summary>
        public void ErrorButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectButton_Click(sender, e);
        }

        /// <summary>
        /// Async void: the caller does not wait, and progress after the hand-off reaches the page
        /// only through the state listeners.
        /// </summary>
        private async void StartVPN(Server server)
        {
            StateConnecting("Connecting...");

            if (server is null) return;

            var protocol = AppData.Protocol;

            // "Auto" is compared case-insensitively, the concrete protocols by exact equality.
            if (protocol.Equals(Protocols.Auto, StringComparison.InvariantCultureIgnoreCase)) 
            {
                protocol = await ChooseProtocolForAuto(server);
                // The resolved protocol is written back so the listener filters and StopVPN pick
                // the right service afterwards.
                AppData.Protocol = protocol;
            }

            if (protocol == Protocols.IkeV2)
            {
                // Not awaited: the IKEv2 service reports progress and the final state through
                // IkeVpnState.
                StartIkeV2Connection(server);
            }
            else if (protocol is Protocols.OpenVpnTcp or Protocols.OpenVpnUdp)
            {
                await StartOpenVpnConnection(server);
            }
        }

        /// <summary>
        /// Shadowing forces UDP without probing; StartOpenVpnConnection then adds the local SOCKS
        /// proxy. Otherwise IKEv2 wins if its port check passes, then UDP, and TCP is the unchecked
        /// fallback.
        /// </summary>
        private static async Task<string> ChooseProtocolForAuto(Server server)
        {
            if (AppData.ShadowingEnabled) 
            {
                return Protocols.OpenVpnUdp;
            }

            if (await NetworkManager.CheckIkev2Port(server.ip)) 
            {
                return Protocols.IkeV2;
            }

            return await NetworkManager.CheckOpenVpnUdpPort(server.ip) ? Protocols.OpenVpnUdp : Protocols.OpenVpnTcp;
        }

        /// <summary>
        /// Handles each config entry whose protocol, prefixed with "OpenVPN ", equals
        /// AppData.Protocol; an entry with protocol "UDP" matches when AppData.Protocol is "OpenVPN
        /// UDP". With no match nothing starts, and with several matches each one downloads,
        /// overwrites the config and starts OpenVPN in turn.
        /// </summary>
        private async Task StartOpenVpnConnection(Server server)
        {
            foreach (var serverConfig in server.config)
            {
                if (AppData.Protocol == "OpenVPN " + serverConfig.protocol)
                {
                    StateConnecting("Downloading config...");

                    // The host in the config URL is replaced by AppData.ApiServerAddress, so the
                    // download uses the configured API server.
                    var content = await DravirioAPI.GetServerConfig(serverConfig.url.Replace("api.vpnservice.example", AppData.ApiServerAddress));

                    if (content is not null)
                    {
                        // Every occurrence of the server's host name in the config text is
                        // replaced by its IP, so the client does not need to resolve the name.
                        content = content.Replace(server.address, server.ip);
                        // Appended OpenVPN directive that limits connection retries to three.
                        content += "\nconnect-retry-max 3";

                        if (AppData.ShadowingEnabled) 
                        {
                            // Appended OpenVPN directive that sends the tunnel through a SOCKS
                            // proxy on the local port 1080.
                            content += "\nsocks-proxy 127.0.0.1 1080";
                        }

                        // The config goes to openvpn\client.ovpn under the application base
                        // directory and replaces the file of any earlier attempt.
                        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openvpn", "client.ovpn"), content);

                        OpenVpnService.Instance.StartOpenVpn(AppData.CurrentSession.Email, AppData.CurrentSession.Password);
                    }
                    else
                    {
                        // A failed download is reported through OpenVpnState as "ERROR", which
                        // this page's own OpenVPN listener turns into the error state.
                        OpenVpnState.UpdateState("ERROR", "Config file download failed.");
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the OpenVPN path, the entry is created with the server's host name, not its IP.
        /// Credentials and the retry count must be set before Connect.
        /// </summary>
        private static void StartIkeV2Connection(Server server)
        {
            IkeVpnService.Instance.CreateEntry(server.address);

            IkeVpnService.Instance.Username = AppData.CurrentSession.Email;
            IkeVpnService.Instance.Password = AppData.CurrentSession.Password;

            // Retry count if the VPN fails to connect the first time
            IkeVpnService.Instance.ReconnectCount = IkeVpnService.MAX_RECONNECT_COUNT;

            IkeVpnService.Instance.Connect();
        }

        /// <summary>
        /// The disconnecting look is shown first and the kill switch is disabled before the tunnel
        /// stops; the final disconnected state comes from the listener callback. Only the service
        /// for the current AppData.Protocol is stopped.
        /// </summary>
        private void StopVPN()
        {
            StateDisconnecting();

            KillSwitch.Disable();

            if (AppData.Protocol == Protocols.IkeV2)
            {
                IkeVpnService.Instance.Stop();
            }
            else if (AppData.Protocol is Protocols.OpenVpnTcp or Protocols.OpenVpnUdp)
            {
                OpenVpnService.Instance.StopOpenVpn();
            }
        }

        private void StateDisconnected()
        {
            // Dispatcher.Invoke is needed because state callbacks and timer ticks can arrive off
            // the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_connectingTimer is not null)
                {
                    _connectingTimer.Elapsed -= ConnectingTimerEvent;
                    _connectingTimer.Enabled = false;
                    _connectingTimer = null;
                }

                ConnectButton.Visibility = Visibility.Visible;

                ConnectingButton.Visibility = Visibility.Hidden;
                DisconnectButton.Visibility = Visibility.Hidden;
                DisconnectingButton.Visibility = Visibility.Hidden;
                ErrorButton.Visibility = Visibility.Hidden;

                UpgradeButton.Visibility = Visibility.Hidden;

                ConnectionStatusDescText.Margin = new Thickness(0, 20, 0, 0);
                ConnectionStatusText.Text = "Disconnected";
                ConnectionStatusText.Foreground = new SolidColorBrush(Colors.White);
                StopDurationTimer();

                // With no session only the base layout is shown; the subscription line below needs
                // the plan and expiry data.
                if (AppData.CurrentSession is null) return;

                // An expired subscription shows a red "expired." in both branches; the free plan
                // gets "UPGRADE NOW", any other plan "PURCHASE NOW" and a gray status text.
                if (AppData.SubscriptionExpired)
                {
                    ConnectionStatusDescText.Margin = new Thickness(0, 5, 0, 0);

                    if (AppData.CurrentSession.PlanKey.Equals("free-plan"))
                    {
                        // Setting Text to an empty string clears earlier inlines before the new
                        // runs are added.
                        ConnectionStatusDescText.Text = "";
                        ConnectionStatusDescText.Inlines.Add("Subscription: ");
                        ConnectionStatusDescText.Inlines.Add(new Run("expired.") { Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x61, 0x61)) });

                        UpgradeButton.Content = "UPGRADE NOW";
                        UpgradeButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        ConnectionStatusDescText.Text = "";
                        ConnectionStatusDescText.Inlines.Add("Subscription: ");
                        ConnectionStatusDescText.Inlines.Add(new Run("expired.") { Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x61, 0x61)) });

                        ConnectionStatusText.Foreground = new SolidColorBrush(Colors.LightGray);
                        UpgradeButton.Visibility = Visibility.Visible;
                        UpgradeButton.Content = "PURCHASE NOW";
                    }
                }
                else if (AppData.CurrentSession.PlanKey.Equals("free-plan"))
                {
                    ConnectionStatusDescText.Text = "";

                    // An active free plan shows days left, for example 5 gives "Subscription
                    // expiring in 5 days." and 0 gives "Subscription expiring today"; paid plans
                    // leave the line empty.
                    if (AppData.CurrentSession.ExpiryDateInDays == 0)
                    {
                        ConnectionStatusDescText.Inlines.Add("Subscription expiring today");
                    }
                    else
                    {
                        ConnectionStatusDescText.Inlines.Add("Subscription expiring in ");
                        ConnectionStatusDescText.Inlines.Add(AppData.CurrentSession.ExpiryDateInDays.ToString());
                        ConnectionStatusDescText.Inlines.Add(" days.");
                    }
                }
                else
                {
                    ConnectionStatusDescText.Text = "";
                }
            });
        }

        /// <summary>
        /// Called again for each progress step; the timer is only created when none runs, so later
        /// calls just change the text. At 300 ms per tick a full 14-frame cycle takes about 4.2 s.
        /// </summary>
        private void StateConnecting(string statusText)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_connectingTimer is null)
                {
                    _connectingTimer = new Timer(300);
                    _connectingTimer.Elapsed += ConnectingTimerEvent;
                    _connectingTimer.Enabled = true;
                }

                ConnectButton.Visibility = Visibility.Hidden;

                ConnectingButton.Visibility = Visibility.Visible;
                DisconnectButton.Visibility = Visibility.Hidden;
                DisconnectingButton.Visibility = Visibility.Hidden;
                ErrorButton.Visibility = Visibility.Hidden;

                ConnectionStatusText.Text = statusText;
                ConnectionStatusText.Foreground = new SolidColorBrush(Colors.LightGray);
                ConnectionStatusDescText.Text = "";
            });
        }

        /// <summary>
        /// Stops the animation and shows the status as "Connected with " followed by
        /// AppData.Protocol; StartDurationTimer creates a timer only if none is running.
        /// </summary>
        private void StateConnected()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_connectingTimer is not null)
                {
                    _connectingTimer.Elapsed -= ConnectingTimerEvent;
                    _connectingTimer.Enabled = false;
                    _connectingTimer = null;
                }

                ConnectButton.Visibility = Visibility.Hidden;

                ConnectingButton.Visibility = Visibility.Hidden;
                DisconnectButton.Visibility = Visibility.Visible;
                DisconnectingButton.Visibility = Visibility.Hidden;
                ErrorButton.Visibility = Visibility.Hidden;

                ConnectionStatusText.Text = "Connected with " + AppData.Protocol + " protocol";
                ConnectionStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x7A, 0xAB, 0x00));

                StartDurationTimer();
            });
        }

        /// <summary>
        /// A new animation timer ticks every 50 ms, so a 14-frame cycle takes 0.7 s; when
        /// cancelling a connect, the running 300 ms timer is kept instead.
        /// </summary>
        private void StateDisconnecting()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_connectingTimer is null)
                {
                    _connectingTimer = new Timer(50);
                    _connectingTimer.Elapsed += ConnectingTimerEvent;
                    _connectingTimer.Enabled = true;
                }

                ConnectButton.Visibility = Visibility.Hidden;

                ConnectingButton.Visibility = Visibility.Hidden;
                DisconnectButton.Visibility = Visibility.Hidden;
                DisconnectingButton.Visibility = Visibility.Visible;
                ErrorButton.Visibility = Visibility.Hidden;

                ConnectionStatusText.Text = "Disconnecting...";
                ConnectionStatusText.Foreground = new SolidColorBrush(Colors.LightGray);

                StopDurationTimer();

                ConnectionStatusDescText.Text = "";
            });
        }

        /// <summary>
        /// The underlined "here" run only looks like a link; opening the log is done by
        /// ConnectionStatusText_MouseLeftButtonDown. The busy animation and duration timer are both
        /// stopped.
        /// </summary>
        private void StateError()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_connectingTimer is not null)
                {
                    _connectingTimer.Elapsed -= ConnectingTimerEvent;
                    _connectingTimer.Enabled = false;
                    _connectingTimer = null;
                }

                ConnectButton.Visibility = Visibility.Hidden;

                ConnectingButton.Visibility = Visibility.Hidden;
                DisconnectButton.Visibility = Visibility.Hidden;
                DisconnectingButton.Visibility = Visibility.Hidden;
                ErrorButton.Visibility = Visibility.Visible;

                ConnectionStatusText.Text = "";
                ConnectionStatusText.Inlines.Add("Connection failed. Click ");
                ConnectionStatusText.Inlines.Add(new Run("here") { TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand });
                ConnectionStatusText.Inlines.Add(" for more info.");
                ConnectionStatusText.Foreground = new SolidColorBrush(Colors.LightGray);

                StopDurationTimer();

                ConnectionStatusDescText.Text = "";
            });
        }

        /// <summary>
        /// Idempotent: a second call while a timer exists does nothing, so repeated Connected
        /// callbacks do not stack timers.
        /// </summary>
        private void StartDurationTimer()
        {
            if (_durationTimer is null)
            {
                _durationTimer = new Timer(1000);
                _durationTimer.Elapsed += DurationTimerElapsed;
                _durationTimer.Enabled = true;
            }
        }

        /// <summary>
        /// ConnectedTime is used as Unix seconds of the connection start: with the clock at
        /// 1,000,100.4 and a start of 1,000,000 the rounded difference is 100, shown as "Duration:
        /// 00:01:40". Invoke is needed because System.Timers ticks on pool threads.
        /// </summary>
        private void DurationTimerElapsed(Object source, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                double d = 0;

                if (AppData.Protocol == Protocols.IkeV2)
                {
                    d = IkeVpnService.Instance.ConnectedTime;
                }
                else if (AppData.Protocol is Protocols.OpenVpnUdp or Protocols.OpenVpnTcp)
                {
                    d = OpenVpnService.Instance.ConnectedTime;
                }

                var t = Math.Round(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds - d);

                ConnectionStatusDescText.Text = "Duration: " + TimeSpan.FromSeconds(t);
            });
        }

        /// <summary>
        /// Unsubscribes and disables before dropping the reference, so StartDurationTimer can
        /// create a fresh timer later.
        /// </summary>
        private void StopDurationTimer()
        {
            if (_durationTimer is not null)
            {
                _durationTimer.Elapsed -= DurationTimerElapsed;
                _durationTimer.Enabled = false;
                _durationTimer = null;
            }
        }

        /// <summary>
        /// Ignored unless the current protocol is IKEv2, so events from the IKEv2 service cannot
        /// change the page while OpenVPN is in use. Intermediate RAS states become progress text,
        /// and states not listed leave the page as it is.
        /// </summary>
        void IkeVpnState.IStateListener.UpdateState(RasConnectionState state, string logMessage)
        {
            if (AppData.Protocol != Protocols.IkeV2) return;

            switch (state)
            {
                case RasConnectionState.OpenPort:
                    StateConnecting("Open Port");
                    break;
                case RasConnectionState.PortOpened:
                    StateConnecting("Port Opened");
                    break;
                case RasConnectionState.ConnectDevice:
                    StateConnecting("Connect Device");
                    break;
                case RasConnectionState.DeviceConnected:
                    StateConnecting("Device Connected");
                    break;
                case RasConnectionState.AllDevicesConnected:
                    StateConnecting("All Devices Connected");
                    break;
                case RasConnectionState.Authenticate:
                    StateConnecting("Authenticate");
                    break;
                case RasConnectionState.AuthNotify:
                    StateConnecting("Auth Notify");
                    break;
                case RasConnectionState.AuthRetry:
                    StateConnecting("Auth Retry");
                    break;
                case RasConnectionState.AuthCallback:
                    StateConnecting("Auth Callback");
                    break;
                case RasConnectionState.AuthChangePassword:
                    StateConnecting("Auth Change Password");
                    break;
                case RasConnectionState.AuthLinkSpeed:
                    StateConnecting("Auth Link Speed");
                    break;
                case RasConnectionState.AuthAck:
                    StateConnecting("Auth Ack");
                    break;
                case RasConnectionState.ReAuthenticate:
                    StateConnecting("Post Callback Authentication");
                    break;
                case RasConnectionState.Authenticated:
                    StateConnecting("Authenticated");
                    break;
                case RasConnectionState.PrepareForCallback:
                    StateConnecting("Prepare For Callback");
                    break;
                case RasConnectionState.WaitForModemReset:
                    StateConnecting("Wait For Modem Reset");
                    break;
                case RasConnectionState.WaitForCallback:
                    StateConnecting("Wait For Callback");
                    break;
                case RasConnectionState.Projected:
                    StateConnecting("Projected");
                    break;
                case RasConnectionState.StartAuthentication:
                    StateConnecting("Start Authentication");
                    break;
                case RasConnectionState.CallbackComplete:
                    StateConnecting("Callback Complete");
                    break;
                case RasConnectionState.LogOnNetwork:
                    StateConnecting("Log On Network");
                    break;
                case RasConnectionState.SubEntryConnected:
                    StateConnecting("Sub Entry Connected");
                    break;
                case RasConnectionState.SubEntryDisconnected:
                    StateConnecting("Sub Entry Disconnected");
                    break;
                case RasConnectionState.ApplySettings:
                    StateConnecting("Apply Settings");
                    break;
                case RasConnectionState.Connected:
                    StateConnected();
                    break;
                case RasConnectionState.Disconnected:
                    // Exact, case-sensitive match: only the message "Unable to connect" turns a
                    // disconnect into the error state.
                    if (logMessage is "Unable to connect")
                    {
                        StateError();
                    }
                    else
                    {
                        StateDisconnected();
                    }
                    break;
                // These states would need user interaction or a changed password, so they are
                // shown as failures.
                case RasConnectionState.Interactive:
                case RasConnectionState.RetryAuthentication:
                case RasConnectionState.CallbackSetByCaller:
                case RasConnectionState.PasswordExpired:
                case RasConnectionState.InvokeEapUI:
                    StateError();
                    break;
            }
        }

        /// <summary>
        /// Ignored unless an OpenVPN protocol is current. The strings are OpenVPN's connection
        /// state names; any other string leaves the page unchanged.
        /// </summary>
        void OpenVpnState.IStateListener.UpdateState(string state, string logMessage)
        {
            if (AppData.Protocol is not Protocols.OpenVpnUdp and not Protocols.OpenVpnTcp) return;

            switch (state)
            {
                case "CONNECTING":
                    StateConnecting("Connecting...");
                    break;
                case "NONETWORK":
                    StateConnecting("No Network...");
                    break;
                case "WAIT":
                    StateConnecting("Wait...");
                    break;
                case "RESOLVE":
                    StateConnecting("Resolve...");
                    break;
                case "TCP_CONNECT":
                    StateConnecting("TCP Connect...");
                    break;
                case "RECONNECTING":
                    StateConnecting("Reconnecting...");
                    break;
                case "AUTH":
                    StateConnecting("Auth...");
                    break;
                case "GET_CONFIG":
                    StateConnecting("Get Config...");
                    break;
                case "ASSIGN_IP":
                    StateConnecting("Assign IP...");
                    break;
                case "ADD_ROUTES":
                    StateConnecting("Add Routes...");
                    break;
                case "CONNECTED":
                    StateConnected();
                    break;
                // Any of these three ends in the plain disconnected layout, not the error state.
                case "DISCONNECTED":
                case "EXITING":
                case "NOPROCESS":
                    StateDisconnected();
                    break;
                case "ERROR":
                    StateError();
                    break;
            }
        }

        /// <summary>
        /// Pings every enabled server not named "auto" in parallel, each on its own task, and keeps
        /// the lowest round-trip time. A failed or timed-out ping ranks as long.MaxValue; with A at
        /// 40 ms, B at 25 ms and C timed out, B wins.
        /// </summary>
        private async Task<Server> GetFastestServer()
        {
            var serversPing = new Dictionary<string, long>();

            var candidates = AppData.Servers.Where(s => s.enabled && !s.name.Equals("auto", StringComparison.InvariantCultureIgnoreCase)).ToList();
            var tasks = (from server in candidates
                         select Task.Factory.StartNew(delegate
                         {
                             try
                             {
                                 // Ping.Send is synchronous, so each task holds a pool thread for
                                 // up to the timeout.
                                 using var p = new Ping();
                                 var r = p.Send(server.ip, PingTimeoutInMilliseconds);
                                 lock (serversPing)
                                 {
                                     // Results are keyed by IP under a lock; a second server with
                                     // the same IP makes Add throw, and the catch below drops that
                                     // server from the ranking.
                                     serversPing.Add(server.ip, r is { Status: IPStatus.Success } ? r.RoundtripTime : long.MaxValue);
                                 }
                             }
                             catch (Exception)
                             {
                                 // ignored
                             }
                         })).ToList();

            await Task.WhenAll(tasks);

            // An empty dictionary gives the default pair with a null key, which falls into the
            // fallback below.
            var fastestServer = serversPing.OrderBy(kv => kv.Value).FirstOrDefault().Key;

            if (string.IsNullOrEmpty(fastestServer))
            {
                // When no server could be measured, this falls back to the first server of the
                // race, or null when there was none.
                return candidates.FirstOrDefault();
            }

            // The winner is looked up again by IP, case-insensitively, in the full server list, so
            // the first server with that IP is returned.
            return AppData.Servers.FirstOrDefault(server => fastestServer.Equals(server.ip, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each tick advances one of 14 frames: 0 to 6 pulse gray then orange (opacity 0.7 up to
        /// 1.0 and back to 0.8), 7 to 13 gray then green (0.5 up to 1.0). Images change only on
        /// frames 0, 1, 7 and 8; step 15 gives frame 1, orange at 0.7.
        /// </summary>
        private void ConnectingTimerEvent(Object source, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ++_connectingStep;

                switch (_connectingStep % 14)
                {
                    case 0:
                        ConnectingImage.ImageSource = new BitmapImage(new Uri(Images.GetImageUri("btn_connect_gray"), UriKind.RelativeOrAbsolute));
                        ConnectingButton.Opacity = 1.0; break;
                    case 1:
                        ConnectingImage.ImageSource = new BitmapImage(new Uri(Images.GetImageUri("btn_connect_orange"), UriKind.RelativeOrAbsolute));
                        ConnectingButton.Opacity = 0.7; break;
                    case 2:
                        ConnectingButton.Opacity = 0.8; break;
                    case 3:
                        ConnectingButton.Opacity = 0.9; break;
                    case 4:
                        ConnectingButton.Opacity = 1.0; break;
                    case 5:
                        ConnectingButton.Opacity = 0.9; break;
                    case 6:
                        ConnectingButton.Opacity = 0.8; break;
                    case 7:
                        ConnectingImage.ImageSource = new BitmapImage(new Uri(Images.GetImageUri("btn_connect_gray"), UriKind.RelativeOrAbsolute));
                        ConnectingButton.Opacity = 1.0; break;
                    case 8:
                        ConnectingImage.ImageSource = new BitmapImage(new Uri(Images.GetImageUri("btn_connect_green"), UriKind.RelativeOrAbsolute));
                        ConnectingButton.Opacity = 0.5; break;
                    case 9:
                        ConnectingButton.Opacity = 0.6; break;
                    case 10:
                        ConnectingButton.Opacity = 0.7; break;
                    case 11:
                        ConnectingButton.Opacity = 0.8; break;
                    case 12:
                        ConnectingButton.Opacity = 0.9; break;
                    case 13:
                        ConnectingButton.Opacity = 1.0; break;
                }
            });
        }

        private void ConnectionStatusText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The relative path is resolved against the current working directory, not the
            // application base directory.
            if (File.Exists(@"log\log.txt"))
            {
                Process.Start(@"log\log.txt");
            }
            // Marking the event handled stops the click from going further up the element tree,
            // whether or not the log exists.
            e.Handled = true;
        }

        private void UpgradeButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the plans web page through Process.Start.
            Process.Start("https://app.vpnservice.example/plans");
        }
    }
}
