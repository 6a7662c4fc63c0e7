namespace CoreLib
{
    using System;
    using Seldevel.Controller;

    /// <summary>
    /// Casts an object to an Action taking IConfigurationChangedArgs; mismatched types throw
    /// InvalidCastException.
    /// </summary>
    internal sealed class FormService
    {
        internal static Action<IConfigurationChangedArgs> HideDevice(object value)
        {
            return (Action<IConfigurationChangedArgs>)value;
        }
    }
}
