namespace CoreLib
{
    using Seldevel.Model;

    internal sealed class MemoryEditor
    {
        /// <summary>
        /// Casts an object to IRouteHostStat; objects that do not implement it throw
        /// InvalidCastException.
        /// </summary>
        internal static IRouteHostStat HideDevice(object value)
        {
            return (IRouteHostStat)value;
        }
    }
}
