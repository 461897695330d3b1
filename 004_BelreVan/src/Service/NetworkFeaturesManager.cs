/*
 * Turns off smart name resolution, multicast name resolution and Teredo, and later sets each back
 * to what it was. Each disable method first reads the current setting and stores it in AppData,
 * and the matching restore method writes that stored value back, so a restore only has a value to
 * write after its disable has run. The two name resolution settings are machine group policies
 * under the DNS client policy key. They are read and written on a task started through
 * StartNewSta, which is waited on for up to three seconds. Teredo goes through NetworkManager.
 * Each public method logs failures instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using BelreVan.Util;

namespace BelreVan.Service
{
    public class NetworkFeaturesManager
    {
	    private static readonly Logger Logger;

	    /// <summary>
	    /// Creates the shared Instance. The private constructor leaves no other way to build one
	    /// from outside the class.
	    /// </summary>
	    static NetworkFeaturesManager()
	    {
		    Logger = LogManager.GetCurrentClassLogger();
		    Instance = new NetworkFeaturesManager();
	    }

	    private NetworkFeaturesManager()
	    {
	    }

	    public static NetworkFeaturesManager Instance { get; }

		#region Smart Name Resolution

        private const string DnsClientBasePath = @"Software\Policies\Microsoft\Windows NT\DNSClient";
        private const string SmartNameResolutionKeyName = "DisableSmartNameResolution";
        private const string MulticastNameResolutionKeyName = "EnableMulticast";


        public void DisableSmartNameResolution()
        {
            try
            {
	            // The current value is read and stored before it is overwritten, inside the same
	            // task, so if the read throws, nothing is written. Then 1 is written to
	            // DisableSmartNameResolution.
	            var task = Task.Factory.StartNewSta(() =>
	            {
		            AppData.SmartNameResolutionInitialValue = GroupPoliciesManager.GetGroupPolicy(GroupPolicyType.Machine,
			            DnsClientBasePath,
			            SmartNameResolutionKeyName);
		            return GroupPoliciesManager.SetGroupPolicy(GroupPolicyType.Machine, DnsClientBasePath,
			            SmartNameResolutionKeyName, 1);
	            });

	            TimeSpan smallTimeout = TimeSpan.FromSeconds(3);
	            // Wait does not cancel the task. After a timeout, the task may still finish later
	            // and set the policy, but its result is never checked. A faulted task makes Wait
	            // throw, and the catch below logs that.
	            if (!task.Wait(smallTimeout))
	            {
		            Logger.Error($"Failed to disable smart name resolution gpo in {smallTimeout}");
		            return;
	            }

	            var result = task.Result;
	            if (result != GpOperationResultCode.Success)
		            Logger.Error($"Failed to disable smart name resolution gpo (result {result}");

            }
            catch (Exception exception)
            {
	            Logger.Error(exception, "Failed to disable smart name resolution gpo.");
            }
        }

        public void RestoreInitialSmartNameResolution()
        {
            try
            {
	            // Writes back whatever AppData.SmartNameResolutionInitialValue holds at this
	            // point, which is the value DisableSmartNameResolution stored if it ran first.
	            var task = Task.Factory.StartNewSta(() =>
	            {
		            return GroupPoliciesManager.SetGroupPolicy(GroupPolicyType.Machine, DnsClientBasePath,
			            SmartNameResolutionKeyName, AppData.SmartNameResolutionInitialValue);
	            });

                TimeSpan smallTimeout = TimeSpan.FromSeconds(3);
                if (!task.Wait(smallTimeout))
                {
	                Logger.Error($"Failed to restore smart name resolution gpo in {smallTimeout}");
	                return;
                }

                var result = task.Result;
                if (result != GpOperationResultCode.Success)
	                Logger.Error($"Failed to restore smart name resolution gpo (result {result}");
            }
            catch (Exception exception)
            {
	            Logger.Error(exception, "Failed to restore smart name resolution gpo.");
            }
        }

        #endregion

        #region Multicast Name Resolution

        public void DisableMulticastNameResolution()
        {
            try
            {
	            // Same pattern as the smart name resolution pair: store the current
	            // EnableMulticast value, then write 0.
	            var task = Task.Factory.StartNewSta(() =>
	            {
		            AppData.MulticastNameResolutionInitialValue =
			            GroupPoliciesManager.GetGroupPolicy(GroupPolicyType.Machine, DnsClientBasePath,
				            MulticastNameResolutionKeyName);
		            return GroupPoliciesManager.SetGroupPolicy(GroupPolicyType.Machine, DnsClientBasePath,
			            MulticastNameResolutionKeyName, 0);
	            });

	            TimeSpan smallTimeout = TimeSpan.FromSeconds(3);
	            if (!task.Wait(smallTimeout))
	            {
		            Logger.Error($"Failed to disable multicast name resolution gpo in {smallTimeout}");
		            return;
	            }

	            var result = task.Result;
	            if (result != GpOperationResultCode.Success)
		            Logger.Error($"Failed to disable multicast name resolution gpo (result {result}");

            }
            catch (Exception exception)
            {
	            Logger.Error(exception, "Failed to disable multicast name resolution gpo.");
            }
        }

        public void RestoreMulticastNameResolution()
        {
            try
            {
	            // Relies on DisableMulticastNameResolution having stored the value first, since
	            // this writes whatever AppData holds.
	            var task = Task.Factory.StartNewSta(() =>
	            {
		            return GroupPoliciesManager.SetGroupPolicy(GroupPolicyType.Machine, 
			            DnsClientBasePath,
			            MulticastNameResolutionKeyName, AppData.MulticastNameResolutionInitialValue);
	            });

                TimeSpan smallTimeout = TimeSpan.FromSeconds(3);
                if (!task.Wait(smallTimeout))
                {
	                Logger.Error($"Failed to restore multicast name resolution gpo in {smallTimeout}");
	                return;
                }

                var result = task.Result;
                if (result != GpOperationResultCode.Success)
	                Logger.Error($"Failed to restore multicast name resolution gpo (result {result}");
            }
            catch (Exception exception)
            {
	            Logger.Error(exception, "Failed to restore multicast name resolution gpo.");
            }
        }

        #endregion

        #region Teredo

        public void DisableTeredo()
        {
	        try
	        {
				// The state is captured before disabling, so if reading it throws, Teredo is not
				// disabled. A state that cannot be read is stored as empty or null, which later
				// makes the restore skip.
				AppData.TeredoInitialState = GetTeredoState();
				NetworkManager.DisableTeredo();
			}
	        catch (Exception exception)
	        {
		        Logger.Error(exception, "Unable to disable teredo");
	        }
        }

        public void RestoreTeredoInitialState()
        {
	        try
	        {
		        // Covers both the empty string and the null that GetTeredoState can return when
		        // the status cannot be parsed.
		        if (string.IsNullOrEmpty(AppData.TeredoInitialState))
		        {
			        Logger.Warn("Unable to restore teredo state since it's empty");
			        return;
		        }

		        NetworkManager.SetTeredoState(AppData.TeredoInitialState);
	        }
	        catch (Exception exception)
	        {
		        Logger.Error(exception, "Unable to restore teredo initial state");
	        }
        }

        /// <summary>
        /// Parses the text from NetworkManager.GetTeredoStatus. It splits the text into non-empty
        /// lines, takes the third, keeps the part after that line's last colon and returns the
        /// first space-separated word. For example, a third line "Name : value more" gives "value".
        /// A line with no colon yields its own first word. Fewer than three lines returns an empty
        /// string, and a third line with nothing after its last colon returns null.
        /// </summary>
        private static string GetTeredoState()
        {
	        string status = NetworkManager.GetTeredoStatus();
	        if (string.IsNullOrEmpty(status))
	        {
		        Logger.Warn("Unable to get current state of teredo");
		        return string.Empty;
	        }

	        string[] lines = status.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
	        if (lines.Length < 3)
	        {
		        Logger.Warn("Unable to get current state of teredo");
		        return string.Empty;
	        }
	        return lines[2].Split(':').LastOrDefault()?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
        }

        #endregion
    }
}
