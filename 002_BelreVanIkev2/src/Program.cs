/*
 * Watches Windows RAS connection events through DotRas and logs each connect and disconnect to the
 * console and to a monthly text file beside the executable. Main records the executable's folder
 * before anything is logged, then subscribes the handlers and blocks until a key is pressed. The
 * finally block unsubscribes and disposes the watcher even if setup throws, and any exception is
 * written to the same log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DotRas;

namespace BelreVan.Ikev2
{
    class Program
    {
        private static string _currentFolder;
        static void Main(string[] args)
        {
            try
            {
                // Must be set before the first WriteLog call, since every log path is built from
                // this folder.
                _currentFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                // Starts null so the finally block can tell whether the watcher was ever created.
                RasConnectionWatcher rasConnectionWatcher = null;
                WriteLog("Start monitoring RAS events...");
                try
                {
                    // The following code example constructs an instance of the RasConnectionWatcher class and  
                    // begins to raise events for connections or disconnections. The events have been established 
                    // to notify a consumer with a console display. The events are raised until a key is pressed 
                    // on the console.

                    rasConnectionWatcher = new RasConnectionWatcher();
                    rasConnectionWatcher.EnableRaisingEvents = true;
                    rasConnectionWatcher.Connected += OnConnected;
                    rasConnectionWatcher.Disconnected += OnDisconnected;

                    // Blocks the main thread until a key is pressed; true keeps the key from
                    // echoing, and events keep arriving meanwhile.
                    ConsoleKeyInfo keyInfo = Console.ReadKey(true);
                    WriteLog($"End monitoring RAS events after receiving '{keyInfo}' key");
                }
                finally
                {
                    if (rasConnectionWatcher != null)
                    {
                        rasConnectionWatcher.Connected -= OnConnected;
                        rasConnectionWatcher.Disconnected -= OnDisconnected;
                        rasConnectionWatcher.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
            }
        }

        private static void OnDisconnected(object sender, RasConnectionEventArgs e)
        {
            // Connection may be null, in which case no name is printed instead of throwing.
            var msg = $"Disconnected {e.Connection?.EntryName}";
            Console.WriteLine(msg);

            WriteLog(msg);
        }

        private static void OnConnected(object sender, RasConnectionEventArgs e)
        {
            var msg = $"Connected {e.Connection?.EntryName}";
            Console.WriteLine(msg);

            WriteLog(msg);
        }
        private static void WriteLog(string log)
        {
            // Appends on a thread-pool task and waits at most two seconds; a slower write keeps
            // running after the caller returns, and any failure is swallowed. Month 3 is padded to
            // 03 in the file name, so each file holds one month.
            Task.Run(() =>
            {
                try
                {
                    var now = DateTime.Now;
                    File.AppendAllText(
                        $"{_currentFolder}/ikev2_log.{now.Year}-{now.Month:D2}.txt",
                        $"{now}\t{log}{Environment.NewLine}");
                }
                catch { }
            }).Wait(TimeSpan.FromSeconds(2));
        }
    }
}
