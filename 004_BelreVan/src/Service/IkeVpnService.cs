/*
 * Manages one IKEv2 VPN connection through DotRas as a process-wide singleton. CreateEntry writes
 * a phone-book entry named "BelreVan IKEv2", and Connect dials it asynchronously and arms a
 * 20-second timeout. A connection watcher reports when the link comes up or drops. Dial progress
 * and outcomes are published through IkeVpnState, and the service also listens there itself to
 * stamp the connect time and flush DNS. ReconnectCount is set by the caller before Connect and
 * drives redials: each pass through Disconnected lowers it by one and redials while it stays above
 * zero. The dialer and timeout timer raise their events on the WPF dispatcher.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using DotRas;
using NLog;
using BelreVan.Util;

namespace BelreVan.Service
{
    public class IkeVpnService : IDisposable, IkeVpnState.IStateListener
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly RasDialer _dialer;
        private readonly RasPhoneBook _phoneBook;
        private RasEntry _rasEntry;
        private readonly RasConnectionWatcher _watcher;
        /// <summary>
        /// 20,000 ms, so a dial that has not reached Connected within 20 seconds goes to
        /// TimeoutTimerEvent.
        /// </summary>
        private static int TIMEOUT_INTERVAL_MILLS = 20000;
        public static int MAX_RECONNECT_COUNT = 3;
        private Timer _timeoutTimer;
        /// <summary>
        /// Created by the static constructor on first use of the type. The constructor reads
        /// Application.Current.Dispatcher, so a WPF Application must already exist by then.
        /// </summary>
        public static IkeVpnService Instance { get; }

        static IkeVpnService()
        {
            Instance = new IkeVpnService();
        }

        /// <summary>
        /// Seconds since the Unix epoch at the last Connected state, truncated to a whole number.
        /// It is set only in UpdateState.
        /// </summary>
        public double ConnectedTime { get; private set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Remaining attempts. Starting from 3: the first drop gives 2 and redials, the second
        /// gives 1 and redials, and the third gives 0 and reports "Unable to connect".
        /// </summary>
        public int ReconnectCount { get; set; }



        private IkeVpnService()
        {
            // Open connection phone book
            _phoneBook = new RasPhoneBook(new System.ComponentModel.Container());
            // Uses the current user's phone book, the same path the dialer is given below, so
            // entries created here are ones the dialer can find.
            _phoneBook.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
            _phoneBook.SynchronizingObject = new DispatcherSynchronizingObject(Application.Current.Dispatcher);

            // Create IKEv2 dialer
            _dialer = new RasDialer();
            _dialer.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
            _dialer.DialCompleted += OnDialCompleted;
            _dialer.StateChanged += OnDialerStateChanged;

            _watcher = new RasConnectionWatcher();
            _watcher.EnableRaisingEvents = true;
            _watcher.Connected += OnConnected;
            _watcher.Disconnected += OnDisconnected;
            // Registering replays IkeVpnState's last state into UpdateState at once, which does
            // nothing unless that state is Connected.
            IkeVpnState.AddStateListener(this);
        }

        private void OnDisconnected(object sender, RasConnectionEventArgs e)
        {
            Disconnected();
        }



        private void OnConnected(object sender, RasConnectionEventArgs e)
        {
            Connected();
        }



        /// <summary>
        /// Hangs up every active RAS connection on the machine, not only ones made from the
        /// BelreVan IKEv2 entry.
        /// </summary>
        public void Initialize()
        {
            foreach (var connection in RasConnection.GetActiveConnections())
            {
                connection.HangUp();
            }
        }


        /// <summary>
        /// Returns the first VPN device whose name contains "(ikev2)" in any letter case, or null
        /// when there is none.
        /// </summary>
        private static RasDevice GetDevice()
        {
            return RasDevice.GetDevices().FirstOrDefault(d => d.DeviceType == RasDeviceType.Vpn
                && d.Name.ToLower().Contains("(ikev2)"));
        }

        /// <summary>
        /// Reuses the entry with this name when the phone book has one, so repeated calls keep a
        /// single entry and only move it to the new address and current IKEv2 device.
        /// </summary>
        public void CreateEntry(string address)
        {
            _rasEntry = _phoneBook.Entries.FirstOrDefault(a => a.Name == "BelreVan IKEv2");

            // construct a new VPN entry if none exists
            if (_rasEntry == null)
            {
                _rasEntry = RasEntry.CreateVpnEntry("BelreVan IKEv2", address, RasVpnStrategy.IkeV2Only, GetDevice());
                _phoneBook.Entries.Add(_rasEntry);
            }
            else
            {
                // update existing VPN entry
                _rasEntry.PhoneNumber = address;
                _rasEntry.Device = GetDevice();
                _rasEntry.FramingProtocol = RasFramingProtocol.Ppp;
                _rasEntry.EntryType = RasEntryType.Vpn;
                _rasEntry.VpnStrategy = RasVpnStrategy.IkeV2Only;
                // Writes the changed fields back to the phone book.
                _rasEntry.Update();
            }
        }


        /// <summary>
        /// Any earlier timeout timer is detached first, so only one timeout is pending. There is no
        /// dial when the entry is missing or has an empty Id. A failure to start the dial is only
        /// logged, and the timer is still armed, so even then TimeoutTimerEvent runs after 20
        /// seconds.
        /// </summary>
        public void Connect()
        {
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Elapsed -= TimeoutTimerEvent;
                _timeoutTimer.Enabled = false;
                _timeoutTimer = null;
            }

            if (_rasEntry == null || _rasEntry.Id == Guid.Empty)
            {
                return;
            }

            try
            {
                _dialer.EntryName = _rasEntry.Name;
                _dialer.PhoneBookPath = _rasEntry.Owner.Path;
                _dialer.Credentials = new NetworkCredential(Username, Password);
                _dialer.SynchronizingObject = new DispatcherSynchronizingObject(Application.Current.Dispatcher);
                // Returns at once; progress arrives through OnDialerStateChanged and the outcome
                // through OnDialCompleted.
                _dialer.DialAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            _timeoutTimer = new Timer(TIMEOUT_INTERVAL_MILLS);
            _timeoutTimer.SynchronizingObject = _dialer.SynchronizingObject;
            _timeoutTimer.Elapsed += TimeoutTimerEvent;
            _timeoutTimer.Enabled = true;
        }

        /// <summary>
        /// Zeroing ReconnectCount first makes the following Disconnected land below zero, so it
        /// reports "Disconnected" instead of redialing.
        /// </summary>
        public void Stop()
        {
            ReconnectCount = 0;
            Disconnect();
        }

        /// <summary>
        /// With a live connection for the entry, it is hung up and Disconnected is left to the
        /// watcher's event. Otherwise a dial may still be running, so it is cancelled and
        /// Disconnected runs here directly.
        /// </summary>
        private void Disconnect()
        {
            var conn = RasConnection.GetActiveConnections().FirstOrDefault(a => a.EntryName == "BelreVan IKEv2");
            if (conn != null)
            {
                conn.HangUp();
            }
            else
            {
                _dialer.DialAsyncCancel();
                Disconnected();
            }
        }

        /// <summary>
        /// Forwards every dial state except Connected to IkeVpnState. Connected is published only
        /// from Connected(), after the watcher reports the link. A nonzero error code is only
        /// logged here.
        /// </summary>
        private static void OnDialerStateChanged(object sender, StateChangedEventArgs e)
        {
            if (e.State != RasConnectionState.Connected)
            {
                Logger.Debug("IkeVpnService: OnDialerStateChanged: " + e.State);
                IkeVpnState.UpdateState(e.State, "");
            }
            // Handle the error.
            if (e.ErrorCode > 0)
            {
                Logger.Error("IkeVpnService: OnDialerStateChanged: Error code: {0}. Message: {1}", e.ErrorCode, e.ErrorMessage);
            }
        }

        /// <summary>
        /// Only the error branch counts as a drop and reaches Disconnected. A cancelled or
        /// timed-out dial is only logged, and a successful one waits for the watcher's Connected
        /// event.
        /// </summary>
        private void OnDialCompleted(object sender, DialCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Logger.Debug("IkeVpnService: OnDialCompleted: Cancelled!");
            }
            else if (e.Connected)
            {
                Logger.Debug("IkeVpnService: OnDialCompleted: Connected!");
            }
            else if (e.TimedOut)
            {
                Logger.Debug("IkeVpnService: OnDialCompleted: Connection attempt timed out!");
            }
            else if (e.Error != null)
            {
                Logger.Debug(e.Error.ToString());
                Disconnected();
            }
        }

        /// <summary>
        /// Clears the timeout so it cannot fire after success, then publishes Connected.
        /// </summary>
        private void Connected()
        {
            Logger.Info("IkeVpnService: Connected");
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Elapsed -= TimeoutTimerEvent;
                _timeoutTimer.Enabled = false;
                _timeoutTimer = null;
            }

            IkeVpnState.UpdateState(RasConnectionState.Connected, "");
        }

        /// <summary>
        /// Clears any pending timeout, then lowers ReconnectCount and picks one of three outcomes:
        /// redial above zero, "Unable to connect" at exactly zero, "Disconnected" below zero.
        /// </summary>
        private void Disconnected()
        {
            Logger.Info("IkeVpnService: Disconnected");
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Elapsed -= TimeoutTimerEvent;
                _timeoutTimer.Enabled = false;
                _timeoutTimer = null;
            }

            ReconnectCount--;
            if (ReconnectCount > 0)
            {
                Logger.Debug("IkeVpnService: Disconnected: Trying to reconnect. ReconnectCount = " + ReconnectCount);
                // Connect runs inside this call and arms its own new timeout.
                Connect();
            }
            else if (ReconnectCount == 0)
            {
                IkeVpnState.UpdateState(RasConnectionState.Disconnected, "Unable to connect");
            }
            else
            {
                IkeVpnState.UpdateState(RasConnectionState.Disconnected, "Disconnected");
            }
        }

        /// <summary>
        /// The timer raises Elapsed on the dispatcher, like the dialer's events, so Disconnect and
        /// a possible redial never run beside them.
        /// </summary>
        private void TimeoutTimerEvent(object source, ElapsedEventArgs e)
        {
            Logger.Debug("IkeVpnService: TimeoutTimerEvent");
            Disconnect();
        }

        /// <summary>
        /// Listener callback from IkeVpnState, which also receives this class's own publications.
        /// It acts only on Connected.
        /// </summary>
        public void UpdateState(RasConnectionState state, string logMessage)
        {
            if (state == RasConnectionState.Connected)
            {
                // Cast to int, so the fraction is dropped: 1234.7 seconds becomes 1234.
                ConnectedTime = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                NetworkManager.FlushDns();
            }
        }

        /// <summary>
        /// Stop runs before the handlers are removed, so its state change still reaches the
        /// listeners, and no redial starts on a dialer that is about to be disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();

            _watcher.Connected -= OnConnected;
            _watcher.Disconnected -= OnDisconnected;
            _watcher.Dispose();

            _dialer.DialCompleted -= OnDialCompleted;
            _dialer.StateChanged -= OnDialerStateChanged;
            _dialer?.Dispose();

            _phoneBook?.Dispose();
            IkeVpnState.RemoveStateListener(this);
        }
    }
}
