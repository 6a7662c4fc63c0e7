namespace CoreLib
{
    using Seldevel.Settings;

    internal sealed class IconTable
    {
        /// <summary>
        /// Casts an object to the DisplaySettingsChangedHandler delegate; null passes through, and
        /// other types throw.
        /// </summary>
        internal static DisplaySettingsChangedHandler HideDevice(object value)
        {
            return (DisplaySettingsChangedHandler)value;
        }
    }
}
