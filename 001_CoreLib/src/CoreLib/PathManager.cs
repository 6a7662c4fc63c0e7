namespace CoreLib
{
    using System;

    internal sealed class PathManager
    {
        /// <summary>
        /// Compares two Type objects with Type's equality operator, giving true for identical
        /// types.
        /// </summary>
        internal static bool HideDevice(Type left, Type right)
        {
            return left == right;
        }
    }
}
