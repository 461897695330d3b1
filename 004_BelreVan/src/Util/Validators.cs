/*
 * Accepts trimmed text with one @, no whitespace, and a dot after the @; null gives false.
 */
using System.Text.RegularExpressions;

namespace BelreVan.Util
{
    public class Validators
    {
        static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        public static bool IsEmailValid(string email) => email != null && Email.IsMatch(email.Trim());
    }
}
