/*
 * Starts a WireGuard tunnel from a native tunnel.dll, taking a config file path as its only
 * argument. Main first copies the tunnel.dll and wireguard.dll that match the process bitness next
 * to the executable, then calls the native entry point. Progress and errors go to a monthly log
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BelreVan.Wireguard
{
    class Program
    {
        /// <summary>
        /// DllImport loads tunnel.dll on the first call to Run, so CopyExternalDlls must finish
        /// before that call.
        /// </summary>
        [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
        static extern bool Run([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        /// Return Type: HMODULE->HINSTANCE__*
        ///libname: LPCTSTR->LPCWSTR
        [DllImportAttribute("kernel32.dll", EntryPoint = "LoadLibrary", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        private static extern System.IntPtr LoadLibrary([InAttribute()] [MarshalAsAttribute(UnmanagedType.LPTStr)] string libname);

        /// Return Type: BOOL->int
        ///hModule: HMODULE->HINSTANCE__*
        [DllImportAttribute("kernel32.dll", EntryPoint = "FreeLibrary", CharSet = CharSet.Auto)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool FreeLibrary([InAttribute()] System.IntPtr hModule);

        /// <summary>
        /// Set at the start of Main. WriteLog and CopyExternalDlls build their paths from it.
        /// </summary>
        static string _currentFolder = null;

        static void Main(string[] args)
        {
            try
            {
                _currentFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                // Anything other than exactly one argument throws. The catch below logs the error.
                if (args.Length != 1)
                    throw new Exception(string.Format("Invalid number of arguments({0}) : {1}", args.Length, string.Join(",", args)));

                // Picks the x64 or x86 subfolder so the native DLLs match the running process.
                string platform = Environment.Is64BitProcess ? "x64" : "x86";

                WriteLog("bringing libraries ...");
                CopyExternalDlls(platform);

                WriteLog(string.Format("starting wg service on {0} platform ...", platform));
                // The bool result of the native call is not checked.
                Run(args[0]);
                WriteLog("stop wg service");
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
            }
        }

        static private void WriteLog(string log)
        {
            // Waits at most two seconds for the write. Failures are swallowed, so logging never
            // stops the service.
            Task.Run(() =>
           {
               try
               {
                   var now = DateTime.Now;
                   // Month 5 becomes "05", so all entries from one month go to one file.
                   File.AppendAllText(string.Format("{0}/wg_log.{1}-{2:D2}.txt", _currentFolder, now.Year, now.Month), string.Format("{0}\t{1}{2}", now, log, Environment.NewLine));
               }
               catch
               {
               }
           }).Wait(TimeSpan.FromSeconds(2));
        }

        static private void CopyExternalDlls(string platform)
        {
            string tunnelPath = _currentFolder + "\\" + platform + "\\tunnel.dll";
            string tunnelPathDest = _currentFolder + "\\tunnel.dll";
            string wgPath = _currentFolder + "\\" + platform + "\\wireguard.dll";
            string wgPathDest = _currentFolder + "\\wireguard.dll";

            try
            {
                File.Copy(tunnelPath, tunnelPathDest, true);
                File.Copy(wgPath, wgPathDest, true);
            }
            catch
            {
                // If the copy fails but both target DLLs already exist, the older copies are used.
                // Otherwise the error is rethrown.
                if (File.Exists(tunnelPathDest) && File.Exists(wgPathDest))
                    return;
                else
                    throw;
            }
        }
    }
}
