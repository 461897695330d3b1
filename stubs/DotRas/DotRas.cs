// Stand-in for the DotRas package and the Windows Remote Access Service (RAS) under it, which this
// machine does not have. Only the members that BelreVan's IKEv2 monitor and client call are here.
// Phone-book entries live in a phone-book file, and each active connection is a file named after its
// entry in the "connections" folder beside it (under the temp folder, "DotRas"), so a connection
// dialled in one process is seen by the watcher of another. Creating or deleting such a file by hand
// makes a connection come or go.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace DotRas
{
    public enum RasConnectionState
    {
        OpenPort, PortOpened, ConnectDevice, DeviceConnected, AllDevicesConnected, Authenticate,
        AuthNotify, AuthRetry, AuthCallback, AuthChangePassword, AuthLinkSpeed, AuthAck,
        ReAuthenticate, Authenticated, PrepareForCallback, WaitForModemReset, WaitForCallback,
        Projected, StartAuthentication, CallbackComplete, LogOnNetwork, SubEntryConnected,
        SubEntryDisconnected, ApplySettings, Interactive, RetryAuthentication, CallbackSetByCaller,
        PasswordExpired, InvokeEapUI, Connected, Disconnected
    }

    public enum RasPhoneBookType { User, AllUsers }
    public enum RasVpnStrategy { Default, PptpOnly, L2tpOnly, SstpOnly, IkeV2Only }
    public enum RasFramingProtocol { Ppp }
    public enum RasEntryType { Vpn }
    public enum RasDeviceType { Vpn }

    static class RasFolder
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "DotRas");
        public static readonly string Connections = Path.Combine(Root, "connections");

        public static void Raise(ISynchronizeInvoke sync, Delegate handler, object sender, EventArgs e)
        {
            if (handler == null) return;
            if (sync != null && sync.InvokeRequired) sync.BeginInvoke(handler, new[] { sender, e });
            else handler.DynamicInvoke(sender, e);
        }
    }

    public class RasDevice
    {
        public RasDeviceType DeviceType { get; private set; }
        public string Name { get; private set; }

        public static ReadOnlyCollection<RasDevice> GetDevices()
        {
            // Always one IKEv2 miniport device here, unlike DotRas, which returns the devices
            // Windows actually has.
            return new List<RasDevice> { new RasDevice { DeviceType = RasDeviceType.Vpn, Name = "WAN Miniport (IKEv2)" } }.AsReadOnly();
        }
    }

    public class RasEntry
    {
        public Guid Id { get; internal set; }
        public string Name { get; set; }
        public RasPhoneBook Owner { get; internal set; }
        public string PhoneNumber { get; set; }
        public RasDevice Device { get; set; }
        public RasFramingProtocol FramingProtocol { get; set; }
        public RasEntryType EntryType { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry { Name = name, PhoneNumber = serverAddress, VpnStrategy = strategy, Device = device, EntryType = RasEntryType.Vpn };
        }

        /// <summary>Writes the entry back to the phone book that holds it.</summary>
        public bool Update()
        {
            if (Owner == null) return false;
            Owner.Save();
            return true;
        }
    }

    public class RasEntryCollection : Collection<RasEntry>
    {
        readonly RasPhoneBook _owner;

        internal RasEntryCollection(RasPhoneBook owner) => _owner = owner;

        internal void Load(RasEntry entry) => base.InsertItem(Count, entry);

        protected override void InsertItem(int index, RasEntry item)
        {
            if (this.Any(e => e.Name == item.Name)) throw new ArgumentException("An entry named " + item.Name + " already exists.");
            item.Owner = _owner;
            item.Id = Guid.NewGuid();
            base.InsertItem(index, item);
            _owner.Save();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            _owner.Save();
        }
    }

    /// <summary>A phone book: one entry a line, "id, name, address, strategy" tab-separated.</summary>
    public class RasPhoneBook : Component
    {
        public RasPhoneBook(IContainer container)
        {
            container?.Add(this);
            Entries = new RasEntryCollection(this);
        }

        public string Path { get; private set; }
        public ISynchronizeInvoke SynchronizingObject { get; set; }
        public RasEntryCollection Entries { get; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            return System.IO.Path.Combine(RasFolder.Root, phoneBookType == RasPhoneBookType.User ? "user.pbk" : "allusers.pbk");
        }

        public void Open(string phoneBookPath)
        {
            Path = phoneBookPath;
            Entries.Clear();
            if (!File.Exists(phoneBookPath)) return;
            foreach (var line in File.ReadAllLines(phoneBookPath))
            {
                var f = line.Split('\t');
                if (f.Length < 4) continue;
                Entries.Load(new RasEntry
                {
                    Id = Guid.Parse(f[0]), Name = f[1], PhoneNumber = f[2], Owner = this, EntryType = RasEntryType.Vpn,
                    VpnStrategy = (RasVpnStrategy)Enum.Parse(typeof(RasVpnStrategy), f[3]),
                });
            }
        }

        internal void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            // Only id, name, address and strategy are written, so an entry's Device and
            // FramingProtocol are lost on reopening, whereas a Windows phone book keeps the device
            // with the entry.
            File.WriteAllLines(Path, Entries.Select(e => $"{e.Id}\t{e.Name}\t{e.PhoneNumber}\t{e.VpnStrategy}"));
        }

        internal static RasEntry Find(string phoneBookPath, string entryName)
        {
            var book = new RasPhoneBook(null);
            book.Open(phoneBookPath);
            return book.Entries.FirstOrDefault(e => e.Name == entryName);
        }
    }

    public class RasConnection
    {
        public string EntryName { get; internal set; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            if (!Directory.Exists(RasFolder.Connections)) return new List<RasConnection>().AsReadOnly();
            return Directory.GetFiles(RasFolder.Connections)
                .Select(f => new RasConnection { EntryName = System.IO.Path.GetFileName(f) })
                .OrderBy(c => c.EntryName).ToList().AsReadOnly();
        }

        internal static void Open(string entryName, string address)
        {
            Directory.CreateDirectory(RasFolder.Connections);
            File.WriteAllText(System.IO.Path.Combine(RasFolder.Connections, entryName), address);
        }

        public void HangUp()
        {
            File.Delete(System.IO.Path.Combine(RasFolder.Connections, EntryName));
        }
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection) => Connection = connection;
        public RasConnection Connection { get; }
    }

    /// <summary>Polls the connections folder and raises an event for each connection that comes or goes.</summary>
    public class RasConnectionWatcher : IDisposable
    {
        readonly Timer _timer;
        HashSet<string> _known = new HashSet<string>();
        bool _enabled;

        /// <summary>
        /// Polls every 200 ms, starting at once, instead of taking RAS notifications as DotRas
        /// does, so a connection that comes and goes between two polls raises no event.
        /// </summary>
        public RasConnectionWatcher() => _timer = new Timer(_ => Poll());

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public bool EnableRaisingEvents
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (value) _known = Names();
                _timer.Change(value ? 0 : Timeout.Infinite, value ? 200 : Timeout.Infinite);
            }
        }

        static HashSet<string> Names() => new HashSet<string>(RasConnection.GetActiveConnections().Select(c => c.EntryName));

        void Poll()
        {
            lock (_timer)
            {
                if (!_enabled) return;
                var now = Names();
                foreach (var gone in _known.Except(now).ToList())
                    Disconnected?.Invoke(this, new RasConnectionEventArgs(new RasConnection { EntryName = gone }));
                foreach (var come in now.Except(_known).ToList())
                    Connected?.Invoke(this, new RasConnectionEventArgs(new RasConnection { EntryName = come }));
                _known = now;
            }
        }

        public void Dispose()
        {
            _enabled = false;
            _timer.Dispose();
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state, int errorCode, string errorMessage)
        {
            State = state;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public RasConnectionState State { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public bool Cancelled { get; internal set; }
        public bool Connected { get; internal set; }
        public bool TimedOut { get; internal set; }
        public Exception Error { get; internal set; }
    }

    /// <summary>
    /// Dials a saved phone-book entry: walks StateChanged through the connecting states to Connected,
    /// opens the connection and raises DialCompleted. A missing entry or missing credentials fail.
    /// </summary>
    public class RasDialer : IDisposable
    {
        static readonly RasConnectionState[] Steps =
        {
            RasConnectionState.OpenPort, RasConnectionState.PortOpened, RasConnectionState.ConnectDevice,
            RasConnectionState.DeviceConnected, RasConnectionState.AllDevicesConnected,
            RasConnectionState.Authenticate, RasConnectionState.Authenticated, RasConnectionState.Connected,
        };

        volatile bool _cancelled;

        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }
        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public void DialAsync()
        {
            _cancelled = false;
            var entry = RasPhoneBook.Find(PhoneBookPath, EntryName);
            if (entry == null) throw new ArgumentException("The entry " + EntryName + " is not in the phone book " + PhoneBookPath + ".");
            new Thread(() => Dial(entry)) { IsBackground = true }.Start();
        }

        void Dial(RasEntry entry)
        {
            // Only missing credentials fail; any non-empty user name and password connect, whereas
            // a real server checks them and refuses wrong ones with error 691.
            if (string.IsNullOrEmpty(Credentials?.UserName) || string.IsNullOrEmpty(Credentials.Password))
            {
                RasFolder.Raise(SynchronizingObject, StateChanged, this, new StateChangedEventArgs(RasConnectionState.Authenticate, 691, "Access was denied because the username and/or password was invalid on the domain."));
                RasFolder.Raise(SynchronizingObject, DialCompleted, this, new DialCompletedEventArgs { Error = new UnauthorizedAccessException("691") });
                return;
            }

            foreach (var state in Steps)
            {
                // Each state comes 100 ms after the last, so a dial takes about 0.8 s, and a
                // cancel is seen only between states; the connection file is written just before
                // Connected is raised.
                Thread.Sleep(100);
                if (_cancelled)
                {
                    RasFolder.Raise(SynchronizingObject, DialCompleted, this, new DialCompletedEventArgs { Cancelled = true });
                    return;
                }
                if (state == RasConnectionState.Connected) RasConnection.Open(entry.Name, entry.PhoneNumber);
                RasFolder.Raise(SynchronizingObject, StateChanged, this, new StateChangedEventArgs(state, 0, null));
            }
            RasFolder.Raise(SynchronizingObject, DialCompleted, this, new DialCompletedEventArgs { Connected = true });
        }

        public void DialAsyncCancel() => _cancelled = true;

        public void Dispose() => _cancelled = true;
    }
}
