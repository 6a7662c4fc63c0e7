namespace CoreLib
{
    using System;

    internal sealed class PartitionInvoker
    {
        /// <summary>
        /// Returns the runtime type handle of System.DateTime without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(DateTime).TypeHandle;
        }
    }
}
