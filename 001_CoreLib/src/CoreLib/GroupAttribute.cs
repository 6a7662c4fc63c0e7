namespace CoreLib
{
    internal sealed class GroupAttribute
    {
        /// <summary>
        /// Allocates a ushort array of the given length, with every element zero.
        /// </summary>
        internal static ushort[] HideDevice(int length)
        {
            return new ushort[length];
        }
    }
}
