namespace CoreLib
{
    using System;

    internal sealed class MemoryLoader
    {
        internal static RuntimeTypeHandle HideDevice()
        {
            // Returns the runtime type handle of System.Int32 without needing an instance.
            return typeof(int).TypeHandle;
        }
    }
}
