namespace CoreLib
{
    internal sealed class BitmapSettings
    {
        internal static string HideDevice(string first, string second)
        {
            // Null parts count as empty strings, so the result is never null.
            return first + second;
        }
    }
}
