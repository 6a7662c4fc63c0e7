namespace CoreLib
{
    using System;

    internal sealed class PcitureLayout
    {
        /// <summary>
        /// Casts an object to an Action taking OutlineSerializer; mismatched types throw
        /// InvalidCastException.
        /// </summary>
        internal static Action<OutlineSerializer> HideDevice(object value)
        {
            return (Action<OutlineSerializer>)value;
        }
    }
}
