/*
 * Returns the runtime type handle of Jint's JsValue type, with no instance needed.
 */
namespace CoreLib
{
    using System;
    using Jint.Native;

    internal sealed class EmulatorLoader
    {
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(JsValue).TypeHandle;
        }
    }
}
