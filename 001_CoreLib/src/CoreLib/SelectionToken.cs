namespace CoreLib
{
    using System;
    using Seldevel.Controller;

    internal sealed class SelectionToken
    {
        /// <summary>
        /// Any type of the assembly that holds the remoting contracts will do.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(ICollector).TypeHandle;
        }
    }
}
