namespace CoreLib
{
    using System.Reflection;

    internal sealed class GroupCollection
    {
        /// <summary>
        /// Returns the object as a reflection MethodInfo, or null if it is not one.
        /// </summary>
        internal static MethodInfo HideDevice(object value)
        {
            return value as MethodInfo;
        }
    }
}
