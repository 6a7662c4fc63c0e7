namespace CoreLib
{
    using System;

    internal sealed class OptionsHelper
    {
        /// <summary>
        /// Casts an object to an EventHandler of MemoryType; mismatched delegate types throw
        /// InvalidCastException.
        /// </summary>
        internal static EventHandler<MemoryType> HideDevice(object value)
        {
            return (EventHandler<MemoryType>)value;
        }
    }
}
