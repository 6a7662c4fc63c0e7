namespace CoreLib
{
    using System;

    internal sealed class IconFactory
    {
        /// <summary>
        /// Returns the object as ArgumentException, with subclasses included, or null for anything
        /// else.
        /// </summary>
        internal static ArgumentException HideDevice(object value)
        {
            return value as ArgumentException;
        }
    }
}
