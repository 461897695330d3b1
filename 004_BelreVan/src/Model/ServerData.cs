/*
 * A plain data holder with no change notification, so a binding to these properties won't pick up
 * a value set on them after the binding has read it.
 */
namespace BelreVan.Model
{
    /// <summary>One row of the Servers page's list.</summary>
    public class ServerData
    {
        public int id { get; set; }
        public string serverName { get; set; }
        public string serverNameColor { get; set; }
        public string itembgColor { get; set; }
        public int borderThickness { get; set; }
        public bool isEnabled { get; set; }
        public string accountStatus { get; set; }
        public string flagName { get; set; }
        public string ptpImage { get; set; }
        public string streamingImage { get; set; }
        public string shadowImage { get; set; }
    }
}
