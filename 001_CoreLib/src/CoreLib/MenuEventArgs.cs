namespace CoreLib
{
    using System;
    using Seldevel.ScriptedDOMPage;

    internal sealed class MenuEventArgs
    {
        /// <summary>
        /// Casts an object to an Action taking SelectControlHtmlElement; null passes, and other
        /// types throw InvalidCastException.
        /// </summary>
        internal static Action<SelectControlHtmlElement> HideDevice(object value)
        {
            return (Action<SelectControlHtmlElement>)value;
        }
    }
}
