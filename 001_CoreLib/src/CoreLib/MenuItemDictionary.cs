namespace CoreLib
{
    using MetaUI;

    internal sealed class MenuItemDictionary
    {
        /// <summary>
        /// Returns the object as MetaUI's MetaSettings, or null when it is not one.
        /// </summary>
        internal static MetaSettings HideDevice(object value)
        {
            return value as MetaSettings;
        }
    }
}
