namespace CoreLib
{
    using System;

    internal sealed class PcitureDesigner
    {
        /// <summary>
        /// Returns the runtime type handle of System.UInt32 without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(uint).TypeHandle;
        }
    }
}
