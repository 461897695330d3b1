/*
 * Plain properties. The expiry and plan fields match the authentication answer's, and Email and
 * Password are sent again with later calls such as the update check.
 */
using System;

namespace BelreVan.Model
{
    /// <summary>The signed-in account, kept while the program runs.</summary>
    public class Session
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public DateTime ExpiryDate { get; set; }
        public int ExpiryDateInHours { get; set; }
        public int ExpiryDateInDays { get; set; }
        public string PlanName { get; set; }
        public string PlanKey { get; set; }
    }
}
