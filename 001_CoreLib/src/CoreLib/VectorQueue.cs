/*
 * Stores a single IPAddress in an internal static field shared by the assembly.
 */
namespace CoreLib
{
    using System.Net;

    internal sealed class VectorQueue
    {
        internal static IPAddress Value;
    }
}
