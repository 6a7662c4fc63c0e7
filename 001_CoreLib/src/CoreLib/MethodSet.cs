namespace CoreLib
{
    using System;

    internal sealed class MethodSet
    {
        /// <summary>
        /// Returns the runtime type handle of System.Guid without needing an instance.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(Guid).TypeHandle;
        }
    }
}
