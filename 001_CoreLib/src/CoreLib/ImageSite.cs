namespace CoreLib
{
    using System;

    internal sealed class ImageSite
    {
        /// <summary>
        /// Returns the runtime type handle of System.UInt16 without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(ushort).TypeHandle;
        }
    }
}
