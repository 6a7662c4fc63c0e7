namespace CoreLib
{
    internal sealed class MemoryAttribute
    {
        internal static bool HideDevice(string left, string right)
        {
            // Compares two strings by value, ordinally, with two nulls counting as equal.
            return left == right;
        }
    }
}
