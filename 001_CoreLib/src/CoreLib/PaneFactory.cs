namespace CoreLib
{
    using System;

    internal sealed class PaneFactory
    {
        /// <summary>
        /// Returns the object as IDisposable, or null when it does not implement it.
        /// </summary>
        internal static IDisposable HideDevice(object value)
        {
            return value as IDisposable;
        }
    }
}
