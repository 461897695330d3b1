namespace BelreVan.Util
{
    public class GroupPoliciesManager
    {
        /// <summary>
        /// Sets the group policy value and returns the operation result.
        /// </summary>
        public static GpOperationResultCode SetGroupPolicy(GroupPolicyType gpType, string configFullPath, string configKey, object value)
        {
            // Every call builds a fresh handler with a null argument, so no state is kept between
            // calls.
            return new GroupPolicyObjectHandler(null).SetGroupPolicy(gpType, configFullPath, configKey, value);
        }

        /// <summary>
        /// Returns the group policy value, if exists.
        /// </summary>
        public static object GetGroupPolicy(GroupPolicyType gpType, string configFullPath, string configKey)
        {
            return new GroupPolicyObjectHandler(null).GetGroupPolicy(gpType, configFullPath, configKey);
        }
    }
}
