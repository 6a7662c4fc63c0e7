/*
 * Keeps one Exception in an internal static field shared within the assembly.
 */
namespace CoreLib
{
    using System;

    sealed class Toolbox
    {
        internal static Exception Value;
    }
}
