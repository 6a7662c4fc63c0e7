namespace CoreLib
{
    internal sealed class IconOptions
    {
        /// <summary>
        /// Concatenates three strings in order, with null parts counted as empty strings.
        /// </summary>
        internal static string HideDevice(string first, string second, string third)
        {
            return first + second + third;
        }
    }
}
