namespace CoreLib
{
    using System;

    internal sealed class PageEventArgs
    {
        internal static Exception HideDevice(object value)
        {
            // Returns the object as Exception, including any subclass, or null otherwise.
            return value as Exception;
        }
    }
}
