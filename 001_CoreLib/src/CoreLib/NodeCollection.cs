namespace CoreLib
{
    using System;

    internal sealed class NodeCollection
    {
        /// <summary>
        /// Returns the object as ObjectDisposedException, or null when it is another type.
        /// </summary>
        internal static ObjectDisposedException HideDevice(object value)
        {
            return value as ObjectDisposedException;
        }
    }
}
