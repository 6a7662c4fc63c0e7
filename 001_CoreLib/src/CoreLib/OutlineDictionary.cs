namespace CoreLib
{
    using System;

    internal sealed class OutlineDictionary
    {
        /// <summary>
        /// Casts an object to an EventHandler of ToolbarSettings; other types throw
        /// InvalidCastException.
        /// </summary>
        internal static EventHandler<ToolbarSettings> HideDevice(object value)
        {
            return (EventHandler<ToolbarSettings>)value;
        }
    }
}
