namespace BelreVan.Util
{
    /// <summary>Whose policy is edited: the machine's or the current user's.</summary>
    public enum GroupPolicyType
    {
        Machine,
        User
    }

    public enum GpOperationResultCode
    {
        Success,
        Failure
    }
}
