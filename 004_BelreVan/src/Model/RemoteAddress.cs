namespace BelreVan.Model
{
    /// <summary>The address the API server sees this machine coming from.</summary>
    public class RemoteAddress
    {
        public string remote_address { get; set; }
    }
}
