namespace CoreLib
{
    using System;

    internal sealed class PageSettings
    {
        /// <summary>
        /// Returns the runtime type handle of System.Byte without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(byte).TypeHandle;
        }
    }
}
