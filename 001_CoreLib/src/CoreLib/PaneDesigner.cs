namespace CoreLib
{
    using System;

    internal sealed class PaneDesigner
    {
        /// <summary>
        /// Returns the runtime type handle of System.Int16 without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(short).TypeHandle;
        }
    }
}
