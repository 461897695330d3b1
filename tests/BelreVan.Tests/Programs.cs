using System;
using System.Diagnostics;
using System.IO;

namespace BelreVan.Tests
{
    /// <summary>Runs the parts' bundled native executables, as the README starts them.</summary>
    static class Programs
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BelreVan.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string OutputOf(string part) => Path.Combine(Root, part, "bin", "Debug", "net48");

        /// <summary>Runs a program to its end and returns what it printed.</summary>
        public static string Run(string exe, string workingDirectory, params string[] args)
        {
            var info = new ProcessStartInfo(exe)
            {
                Arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")),
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>The lines a program logged this month under the given prefix, such as "wg_log".</summary>
        public static string MonthLog(string folder, string prefix)
        {
            var path = MonthLogPath(folder, prefix);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void DeleteMonthLog(string folder, string prefix) => File.Delete(MonthLogPath(folder, prefix));

        static string MonthLogPath(string folder, string prefix) =>
            Path.Combine(folder, $"{prefix}.{DateTime.Now.Year}-{DateTime.Now.Month:D2}.txt");
    }
}
