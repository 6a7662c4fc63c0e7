namespace CoreLib
{
    using Seldevel.Common;

    internal sealed class MenuItemSettings
    {
        /// <summary>
        /// Returns a SerializableSettings array's length as nuint; null arrays throw
        /// NullReferenceException.
        /// </summary>
        internal static nuint HideDevice(SerializableSettings[] items)
        {
            return (nuint)items.Length;
        }
    }
}
