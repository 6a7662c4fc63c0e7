namespace CoreLib
{
    internal sealed class ImageList
    {
        /// <summary>
        /// Allocates an int array of the given length, with all elements zero.
        /// </summary>
        internal static int[] HideDevice(int length)
        {
            return new int[length];
        }
    }
}
