namespace CoreLib
{
    using System;

    internal sealed class OutlineEventArgs
    {
        /// <summary>
        /// Casts an object to an EventHandler of FunctionTree; other types throw
        /// InvalidCastException.
        /// </summary>
        internal static EventHandler<FunctionTree> HideDevice(object value)
        {
            return (EventHandler<FunctionTree>)value;
        }
    }
}
