/*
 * Reads one command-line argument and unprotects it with Security.DecryptCompressedString. It
 * expects at least three '|'-separated fields, where the second is a UTC tick timestamp, and
 * prints the text after the first two fields only if that timestamp is recent. Failures go to a
 * monthly log file beside the executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using BelreVan.Util;

namespace BelreVan.Encrypt.Cli
{
	class Program
	{
		private static string _currentFolder;

		static void Main(string[] args)
		{
			try
			{
				// This is set first so WriteLog has a folder even when the argument count is
				// wrong.
				_currentFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
				if (args.Length != 1)
				{
					WriteLog("Incorrect args count");
					return;
				}

				var decryptedArg = Security.DecryptCompressedString(args[0]);
				var argParts = decryptedArg.Split('|');
				if (argParts.Length < 3)
				{
					WriteLog("Invalid data 1");
					return;
				}

				long ts;
				if (!long.TryParse(argParts[1], out ts))
				{
					WriteLog("Invalid data 2");
					return;
				}

				var now = DateTime.UtcNow.Ticks;
				var diffSeconds = 2.5;
				// The timestamp must not be in the future and may be at most 2.5 seconds old; e.g.
				// 3 seconds old is 30,000,000 ticks, which exceeds 25,000,000, so it is rejected.
				if (ts > now || (now - ts) > (TimeSpan.TicksPerSecond * diffSeconds))
				{
					WriteLog("Invalid data 3");
					return;
				}

				// Skips the first two fields and their two separators, so any further '|'
				// characters stay inside the payload.
				var payload = decryptedArg.Substring(argParts[0].Length + argParts[1].Length + 2);
				Console.WriteLine(payload);
			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString());
			}
		}

		private static void WriteLog(string log)
		{
			// Runs the write on a worker task, waits at most two seconds and swallows I/O errors,
			// so logging never throws.
			Task.Run(() =>
			{
				try
				{
					var now = DateTime.Now;
					File.AppendAllText(string.Format("{0}/encript_log.{1}-{2:D2}.txt", _currentFolder, now.Year, now.Month), string.Format("{0}\t{1}{2}", now, log, Environment.NewLine));
				}
				catch { }
			}).Wait(TimeSpan.FromSeconds(2));
		}
	}
}
