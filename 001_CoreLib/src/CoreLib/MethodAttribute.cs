namespace CoreLib
{
    using System.Collections;

    internal sealed class MethodAttribute
    {
        /// <summary>
        /// Casts an object to the non-generic IList; other objects throw InvalidCastException.
        /// </summary>
        internal static IList HideDevice(object value)
        {
            return (IList)value;
        }
    }
}
