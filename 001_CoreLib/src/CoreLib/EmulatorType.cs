/*
 * Returns the object as a string, or null when it is not one.
 */
namespace CoreLib
{
    internal sealed class EmulatorType
    {
        internal static string HideDevice(object value)
        {
            return value as string;
        }
    }
}
