/*
 * Returns the object as RegistryCollection, or null when the type differs.
 */
namespace CoreLib
{
    internal sealed class FormStream
    {
        internal static RegistryCollection HideDevice(object value)
        {
            return value as RegistryCollection;
        }
    }
}
