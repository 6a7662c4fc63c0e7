namespace CoreLib
{
    /// <summary>
    /// Allocates a Network array of the given length, with elements left at default.
    /// </summary>
    internal sealed class FileInfo
    {
        internal static Network[] HideDevice(int length)
        {
            return new Network[length];
        }
    }
}
