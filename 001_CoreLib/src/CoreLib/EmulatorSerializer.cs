/*
 * Reports whether the first TimeSpan is strictly shorter than the second.
 */
namespace CoreLib
{
    using System;

    internal sealed class EmulatorSerializer
    {
        internal static bool HideDevice(TimeSpan left, TimeSpan right)
        {
            return left < right;
        }
    }
}
