/*
 * Formats a byte count as a readable size by dividing by 1024 until it is under 1024 or the unit
 * reaches "tb".
 */
using System;

namespace Utils
{
    public class TortebexMath
    {
        public TortebexMath()
        {
        }

        public static string FormatBytes(long bytes, int decimalPlaces = 2, string separator = " ")
        {
            double output = bytes;
            string[] units = { "b", "kb", "mb", "gb", "tb" };

            var unitIndex = 0;
            // Example: 1536 divides once, giving 1.5 and "kb", so the default output is "1.50 kb".
            // Negative counts never divide and stay in "b".
            while (output >= 1024 && unitIndex < units.Length - 1)
            {
                unitIndex++;
                output /= 1024;
            }

            // The "n" format uses invariant culture and adds group separators, so 2048 tb prints
            // as "2,048.00 tb".
            return string.Concat(output.ToString((String.Format("n{0}",decimalPlaces))
                , System.Globalization.CultureInfo.InvariantCulture),separator, units[unitIndex]);
        }        
    }
}
