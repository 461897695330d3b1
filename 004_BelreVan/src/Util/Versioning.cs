using System;
using System.Reflection;
using Microsoft.Win32;

namespace BelreVan.Util
{
    public class Versioning
    {
        public static string GetAppVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>Windows' own id of this installation (MachineGuid), else the machine's name.</summary>
        public static string GetDeviceId()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                   ?? Environment.MachineName;
        }
    }
}
