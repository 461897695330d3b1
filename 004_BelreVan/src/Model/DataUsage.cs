namespace BelreVan.Model
{
    /// <summary>This month's traffic of the account, in bytes; a data_quota of zero or less is unlimited.</summary>
    public class DataUsage
    {
        public bool error { get; set; }
        public int error_code { get; set; }
        public long rad_usage { get; set; }
        public long total_usage { get; set; }
        public long data_quota { get; set; }
    }
}
