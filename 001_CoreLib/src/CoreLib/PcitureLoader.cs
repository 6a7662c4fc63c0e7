namespace CoreLib
{
    using System;

    internal sealed class PcitureLoader
    {
        /// <summary>
        /// Returns the runtime type handle of System.Exception without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(Exception).TypeHandle;
        }
    }
}
