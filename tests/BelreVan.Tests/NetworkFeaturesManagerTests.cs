/*
 * Checks that NetworkFeaturesManager sets the machine DNS client policy value
 * DisableSmartNameResolution to 1 and later puts back what was there before. It covers both an
 * absent value and 0. Writing HKLM needs administrator rights.
 */
using BelreVan.Service;
using Microsoft.Win32;
using Xunit;

namespace BelreVan.Tests
{
    /// <summary>Through the GroupPolicy stand-in, which writes the machine policy's registry key.</summary>
    public class NetworkFeaturesManagerTests
    {
        const string DnsClient = @"Software\Policies\Microsoft\Windows NT\DNSClient";

        /// <summary>
        /// Returns null when either the key or the value is absent, which is how the null case is
        /// compared.
        /// </summary>
        static object Policy()
        {
            using var key = Registry.LocalMachine.OpenSubKey(DnsClient);
            return key?.GetValue("DisableSmartNameResolution");
        }

        [Theory]
        [InlineData(null)]
        [InlineData(0)]
        public void SmartNameResolutionIsTurnedOffAndItsInitialValueRestored(int? initial)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(DnsClient))
            {
                if (initial == null) key.DeleteValue("DisableSmartNameResolution", false);
                else key.SetValue("DisableSmartNameResolution", initial.Value);
            }

            NetworkFeaturesManager.Instance.DisableSmartNameResolution();
            Assert.Equal(1, Policy());

            NetworkFeaturesManager.Instance.RestoreInitialSmartNameResolution();
            // The boxed int unboxes to int? and null stays null, so both cases compare by value.
            Assert.Equal(initial, (int?)Policy());
        }
    }
}
