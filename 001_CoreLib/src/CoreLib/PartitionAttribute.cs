namespace CoreLib
{
    using System;
    using Seldevel.ScriptedDOMPage;

    internal sealed class PartitionAttribute
    {
        /// <summary>
        /// Casts an object to an Action taking a ControlHtmlElement and a ControlElementSize; null
        /// passes, and mismatched delegate types throw InvalidCastException.
        /// </summary>
        internal static Action<ControlHtmlElement, ControlElementSize> HideDevice(object value)
        {
            return (Action<ControlHtmlElement, ControlElementSize>)value;
        }
    }
}
