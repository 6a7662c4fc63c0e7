namespace CoreLib
{
    using System;

    internal sealed class MemoryService
    {
        /// <summary>
        /// Reports whether the first Version is lower, comparing components numerically, so 1.2
        /// precedes 1.10.
        /// </summary>
        internal static bool HideDevice(Version left, Version right)
        {
            return left < right;
        }
    }
}
