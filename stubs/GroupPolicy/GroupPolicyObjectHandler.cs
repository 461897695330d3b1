// Stand-in for editing local Group Policy through Windows' Group Policy Object COM interface, which
// this machine does not have. It reads and writes the policy value straight in the policy's
// registry key (HKEY_LOCAL_MACHINE for the machine policy, HKEY_CURRENT_USER for the user's); it
// does not write the policy file or refresh the policy.
using System;
using Microsoft.Win32;

namespace BelreVan.Util
{
    public class GroupPolicyObjectHandler
    {
        /// <summary>Edits this machine's policy; the stand-in has no remote machine to reach.</summary>
        public GroupPolicyObjectHandler(string remoteMachineName)
        {
        }

        static RegistryKey Root(GroupPolicyType gpType) => gpType == GroupPolicyType.Machine ? Registry.LocalMachine : Registry.CurrentUser;

        /// <summary>Sets the value (an int as a DWORD); null removes it, which leaves the policy not configured.</summary>
        public GpOperationResultCode SetGroupPolicy(GroupPolicyType gpType, string configFullPath, string configKey, object value)
        {
            try
            {
                using var key = Root(gpType).CreateSubKey(configFullPath);
                if (value == null) key.DeleteValue(configKey, false);
                else key.SetValue(configKey, value);
                return GpOperationResultCode.Success;
            }
            catch (Exception)
            {
                return GpOperationResultCode.Failure;
            }
        }

        /// <summary>The value, or null when the policy is not configured.</summary>
        public object GetGroupPolicy(GroupPolicyType gpType, string configFullPath, string configKey)
        {
            using var key = Root(gpType).OpenSubKey(configFullPath);
            return key?.GetValue(configKey);
        }
    }
}
