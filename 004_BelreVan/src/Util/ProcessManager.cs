/*
 * Ends every running process with a given name, waiting up to three seconds for each to exit, and
 * logs instead of throwing when one can't be ended.
 */
using System;
using System.Diagnostics;
using NLog;

namespace BelreVan.Util
{
    /// <summary>Ends the helper processes the client starts: openvpn and shadowsocks' ss-local.</summary>
    public class ProcessManager
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void KillOpenVPNProcess() => Kill("openvpn");

        public static void KillShadowsocksProcess() => Kill("ss-local");

        /// <summary>
        /// The name has no .exe extension, as GetProcessesByName takes it; with no such process
        /// running nothing happens.
        /// </summary>
        static void Kill(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(3000);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Failed to end {processName} ({process.Id})");
                }
            }
        }
    }
}
