namespace CoreLib
{
    using System;

    internal sealed class MemoryStack
    {
        /// <summary>
        /// Reports whether two TimeSpan values have exactly the same tick count.
        /// </summary>
        internal static bool HideDevice(TimeSpan left, TimeSpan right)
        {
            return left == right;
        }
    }
}
