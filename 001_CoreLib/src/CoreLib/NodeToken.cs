namespace CoreLib
{
    using System;

    internal sealed class NodeToken
    {
        /// <summary>
        /// Returns the runtime type handle of System.Double without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(double).TypeHandle;
        }
    }
}
