/*
 * Rounds d to a number of significant digits: 1234.5 with 2 digits scales by 10^4 to 0.12345,
 * rounds to 0.12, and gives about 1200.
 */
using System;

namespace Utils
{
    public static class RoundDoubleToFourDigits
    {
        public static double RoundDoubleToFourDigitsFunc(double d, int digits)
        {
            // Zero returns at once, since Log10(0) is negative infinity.
            if (d == 0) return d;

            var scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return scale * Math.Round(d / scale, digits);
        }
    }
}
