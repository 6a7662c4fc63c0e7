namespace CoreLib
{
    using System;

    internal sealed class NetworkEventArgs
    {
        /// <summary>
        /// Returns the runtime type handle of System.Boolean, with no instance required.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(bool).TypeHandle;
        }
    }
}
