namespace BelreVan.Dialog
{
    /// <summary>Asks the user to disconnect first; it looks and behaves as the error dialog.</summary>
    public class DisconnectDialog : ErrorDialog
    {
        public DisconnectDialog(string title, string message) : base(title, message)
        {
        }
    }
}
