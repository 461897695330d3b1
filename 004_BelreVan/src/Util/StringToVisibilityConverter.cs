/*
 * Gives Visible for empty input and Collapsed otherwise: a SecureString is empty at length zero,
 * any other value when it isn't a non-empty string, so null or a number also counts as empty.
 */
using System;
using System.Globalization;
using System.Security;
using System.Windows;
using System.Windows.Data;

namespace BelreVan.Util
{
    /// <summary>Shows a watermark while its text (a string or a SecureString) is empty.</summary>
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var empty = value is SecureString secure ? secure.Length == 0 : string.IsNullOrEmpty(value as string);
            return empty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Throws, so only one-way bindings can use this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
