namespace BelreVan.Properties {
    /// <summary>
    ///   The user's settings, saved per user by Settings.Default.Save().
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int selected_server_id {
            get { return ((int)(this["selected_server_id"])); }
            set { this["selected_server_id"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Auto")]
        public string protocol {
            get { return ((string)(this["protocol"])); }
            set { this["protocol"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        public string email {
            get { return ((string)(this["email"])); }
            set { this["email"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        public string password {
            get { return ((string)(this["password"])); }
            set { this["password"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string api_server_address {
            get { return ((string)(this["api_server_address"])); }
            set { this["api_server_address"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool connect_on_start {
            get { return ((bool)(this["connect_on_start"])); }
            set { this["connect_on_start"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool kill_switch {
            get { return ((bool)(this["kill_switch"])); }
            set { this["kill_switch"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool shadowing {
            get { return ((bool)(this["shadowing"])); }
            set { this["shadowing"] = value; }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string recently_used_server_ids {
            get { return ((string)(this["recently_used_server_ids"])); }
            set { this["recently_used_server_ids"] = value; }
        }
    }
}
