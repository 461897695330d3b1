using System.Collections.Generic;

namespace BelreVan.Model
{
    /// <summary>A VPN server as the servers API lists it; the picker's header rows hold only a name.</summary>
    public class Server
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public string ip { get; set; }
        public string address { get; set; }
        public string country_code { get; set; }
        public List<string> types { get; set; }
        public List<ServerConfig> config { get; set; }
    }

    /// <summary>Where the OpenVPN profile of one transport ("UDP" or "TCP") is downloaded.</summary>
    public class ServerConfig
    {
        public string protocol { get; set; }
        public string url { get; set; }
    }
}
