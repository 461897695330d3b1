namespace BelreVan.Model
{
    /// <summary>The check_updates answer: whether a newer version than the one sent exists, and where to get it.</summary>
    public class UpdateInfo
    {
        public bool update_available { get; set; }
        public string version { get; set; }
        public string link { get; set; }
    }
}
