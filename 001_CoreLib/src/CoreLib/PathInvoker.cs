namespace CoreLib
{
    internal sealed class PathInvoker
    {
        internal static StreamSet[] HideDevice(int length)
        {
            // Allocates a StreamSet array of the given length, with entries at default.
            return new StreamSet[length];
        }
    }
}
