/*
 * Allocates an IPAddress array of the given length with null entries; a negative length throws.
 */
namespace CoreLib
{
    using System.Net;

    internal sealed class EmulatorOptions
    {
        internal static IPAddress[] HideDevice(int length)
        {
            return new IPAddress[length];
        }
    }
}
