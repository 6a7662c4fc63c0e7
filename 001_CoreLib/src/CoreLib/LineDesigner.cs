namespace CoreLib
{
    using System.Dynamic;

    internal sealed class LineDesigner
    {
        /// <summary>
        /// Returns the object as an ExpandoObject, or null when it is not one.
        /// </summary>
        internal static ExpandoObject HideDevice(object value)
        {
            return value as ExpandoObject;
        }
    }
}
