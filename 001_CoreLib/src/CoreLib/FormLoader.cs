namespace CoreLib
{
    using System;

    /// <summary>
    /// Returns the runtime type handle of System.DateTimeOffset without needing an instance.
    /// </summary>
    internal sealed class FormLoader
    {
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(DateTimeOffset).TypeHandle;
        }
    }
}
