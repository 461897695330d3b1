using System;

namespace BelreVan.Model
{
    /// <summary>The authentication API's answer: error_code 0 paid, 3 expired, 4 not activated, others wrong credentials.</summary>
    public class Authentication
    {
        public int error_code { get; set; }
        public DateTime expiry_date { get; set; }
        public int expiry_date_in_hours { get; set; }
        public int expiry_date_in_days { get; set; }
        public string plan_Name { get; set; }
        public string plan_key { get; set; }
    }
}
