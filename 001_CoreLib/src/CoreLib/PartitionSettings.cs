namespace CoreLib
{
    using MetaUI;

    internal sealed class PartitionSettings
    {
        /// <summary>
        /// Casts an object to MetaUI's SettingChangedHandler delegate; other types throw
        /// InvalidCastException.
        /// </summary>
        internal static SettingChangedHandler HideDevice(object value)
        {
            return (SettingChangedHandler)value;
        }
    }
}
