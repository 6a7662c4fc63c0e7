namespace CoreLib
{
    using System;

    internal sealed class NetworkSerializer
    {
        /// <summary>
        /// Returns the object as AggregateException, or null for any other exception or object.
        /// </summary>
        internal static AggregateException HideDevice(object value)
        {
            return value as AggregateException;
        }
    }
}
