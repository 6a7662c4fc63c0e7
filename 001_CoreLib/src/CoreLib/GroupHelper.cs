namespace CoreLib
{
    using System;

    internal sealed class GroupHelper
    {
        /// <summary>
        /// Reports whether two Guid values are equal by comparing their values.
        /// </summary>
        internal static bool HideDevice(Guid left, Guid right)
        {
            return left == right;
        }
    }
}
