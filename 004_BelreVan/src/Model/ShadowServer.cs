namespace BelreVan.Model
{
    /// <summary>A shadowsocks proxy as the shadow_proxy API lists it.</summary>
    public class ShadowServer
    {
        public string ip { get; set; }
        public int port { get; set; }
        public string password { get; set; }
        public string encryption { get; set; }
    }
}
