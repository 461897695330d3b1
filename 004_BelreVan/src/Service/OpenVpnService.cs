using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using BelreVan.Util;

namespace BelreVan.Service
{
    public class OpenVpnService : IDisposable, OpenVpnState.IStateListener
    {
        public static OpenVpnService Instance { get; }

        static OpenVpnService()
        {
            Instance = new OpenVpnService();
        }

        public double ConnectedTime { get; private set; }

        private readonly string _openVpnExePath = "openvpn\\2.4.7\\openvpn.exe";
        private readonly string _ovpnFileName = "openvpn\\client.ovpn";
        private readonly Process _process = new Process();
        private readonly OpenVpnManagement _management = new OpenVpnManagement();

        private OpenVpnService()
        {
            // Windows versions before Vista report a major version below 6 and get the 2.3.18
            // build.
            if (Environment.OSVersion.Version.Major < 6)
            {
                _openVpnExePath = "openvpn\\2.3.18\\openvpn.exe";
            }

            OpenVpnState.AddStateListener(this);
        }

        public void Initialize()
        {
            ProcessManager.KillOpenVPNProcess();
        }

        public void StartOpenVpn(string username, string password)
        {
            _process.StartInfo.FileName = _openVpnExePath;
            // --management-query-passwords makes openvpn request credentials over the management
            // socket. The port must match the one OpenVpnManagement connects to.
            _process.StartInfo.Arguments = "--config " + _ovpnFileName + " --management 127.0.0.1 1337 --management-query-passwords --block-outside-dns";
            _process.StartInfo.CreateNoWindow = true;
            _process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            _process.Start();

            // Connect is not awaited. The continuation acts only on a faulted task and stops
            // openvpn when an IOException is among the flattened errors. Any other inner exception
            // makes Handle rethrow inside the continuation.
            _management.Connect(username, password.Replace("\\", "\\\\")).ContinueWith(task =>
            {
                if (task.IsFaulted && null != task.Exception)
                {
                    // flatten exceptions.
                    task.Exception.Flatten().Handle(exception =>
                    {
                        if (exception is IOException)
                        {
                            // Process is will probably not start. Clean up.
                            StopOpenVpn();
                            return true;
                        }

                        return false;
                    });
                }
            });

        }

        /// <summary>
        /// Only signals through the management socket, so it does nothing while that socket is not
        /// connected.
        /// </summary>
        public void StopOpenVpn()
        {
            _management.SendSigterm();
        }

        public void Dispose()
        {
            // Kill throws if the process was never started or has already exited: then there is
            // nothing to kill, and the rest is still released.
            try
            {
                _process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            _management.Dispose();
            OpenVpnState.RemoveStateListener(this);
        }

        public void UpdateState(string state, string logMessage)
        {
            if (state == "CONNECTED")
            {
                // Seconds since the Unix epoch, keeping the fractional part.
                ConnectedTime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                NetworkManager.FlushDns();
            }
        }
    }
}
