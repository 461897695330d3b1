/*
 * Formats a byte count with a unit, dividing by 1024 while it rounds to 1000 or more: 1,536,000
 * bytes becomes 1.46 MB, shown as "1 MB".
 */
using System;

namespace BelreVan.Util
{
    public class BytesCalculator
    {
        static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        public static string FormatWithCorrespondingSuffix(long value)
        {
            if (value < 0) { return "-" + FormatWithCorrespondingSuffix(-value); }

            int i = 0;
            decimal dValue = value;
            while (Math.Round(dValue, 1) >= 1000)
            {
                dValue /= 1024;
                i++;
            }

            // Decimals appear only from GB up, and only when the tenth isn't zero: 1.5 GB stays
            // "1.5 GB", 2.0 gives "2 GB".
            var nDecimal = i > 2 ? 1 - System.Convert.ToInt32(Math.Round(dValue, 1) == Math.Round(dValue, 0)) : 0;

            return string.Format("{0:n" + nDecimal + "} {1}", dValue, SizeSuffixes[i]);
        }
    }
}
