namespace CoreLib
{
    using System;
    using Seldevel.Model;

    internal sealed class OptionsType
    {
        /// <summary>
        /// Casts an object to an Action taking IHost; mismatched types throw InvalidCastException.
        /// </summary>
        internal static Action<IHost> HideDevice(object value)
        {
            return (Action<IHost>)value;
        }
    }
}
