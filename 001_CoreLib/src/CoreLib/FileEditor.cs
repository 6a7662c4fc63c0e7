/*
 * Casts an object to SelectionSite, throwing InvalidCastException when the type does not match.
 */
namespace CoreLib
{
    internal sealed class FileEditor
    {
        internal static SelectionSite HideDevice(object value)
        {
            return (SelectionSite)value;
        }
    }
}
