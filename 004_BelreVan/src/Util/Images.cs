/*
 * Builds WPF pack URIs for PNG images stored in the application under Image/. One method points an
 * Image control at a country's flag, and the other returns the URI string for a named image.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using NLog;

namespace BelreVan.Util
{

    public class Images
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void SetCountryImageUri(Image image, string countryCode)
        {
            // The country code is lowercased, so 'US' maps to flag_us.png. A null countryCode
            // throws here, outside the try block, while a failure to create the bitmap is only
            // logged and leaves the image unchanged.
            var uri = new Uri("pack://application:,,,/Image/Flag/flag_" + countryCode.ToLower() + ".png", UriKind.RelativeOrAbsolute);

            try
            {
                image.Source = new BitmapImage(uri);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public static string GetImageUri(string imageName)
        {
            return "pack://application:,,,/Image/" + imageName + ".png";
        }
    }
}
