namespace CoreLib
{
    internal sealed class PathContext
    {
        internal static string HideDevice(string first, string second, string third, string fourth)
        {
            // Concatenates four strings in order, treating null parts as empty, so "a", null, "b",
            // "c" gives "abc".
            return first + second + third + fourth;
        }
    }
}
