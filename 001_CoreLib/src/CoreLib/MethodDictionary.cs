namespace CoreLib
{
    using System;

    internal sealed class MethodDictionary
    {
        internal static bool HideDevice(TimeSpan left, TimeSpan right)
        {
            // Reports whether the first TimeSpan is strictly longer than the second.
            return left > right;
        }
    }
}
