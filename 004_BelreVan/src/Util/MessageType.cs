namespace BelreVan.Util
{
    /// <summary>Which dialog DialogManager.ShowDialog shows.</summary>
    public enum MessageType
    {
        Error,
        Finish
    }
}
