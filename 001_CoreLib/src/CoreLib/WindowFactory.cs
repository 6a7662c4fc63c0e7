/*
 * Holds one network hardware PhysicalAddress in an internal static field.
 */
namespace CoreLib
{
    using System.Net.NetworkInformation;

    sealed class WindowFactory
    {
        internal static PhysicalAddress Value;
    }
}
