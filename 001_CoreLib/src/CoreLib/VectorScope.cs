/*
 * Holds one enumerator over Exception objects in an internal static field.
 */
namespace CoreLib
{
    using System;
    using System.Collections.Generic;

    sealed class VectorScope
    {
        internal static IEnumerator<Exception> Value;
    }
}
