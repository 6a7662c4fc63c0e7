using System;

namespace Utils
{
    public static class FloatExtensions
    {
        /// <summary>
        /// truncate a floating point number to a certain number of decimal places
        /// </summary>
        /// <param name="value">the float value</param>
        /// <param name="decimalPlaces">number of decimal places</param>
        /// <returns></returns>
        public static float TruncateToDecimalPlaces(this float value, int decimalPlaces)
        {
            // Truncates toward zero. With 2 places, 1.239f gives 1.23 and -1.239f gives -1.23.
            double multiplier = Math.Pow(10, Convert.ToDouble(decimalPlaces));
            float result = (float)(Math.Truncate(multiplier * value) / multiplier);
            return result;
        }
    }
}
