namespace CoreLib
{
    using System;
    using Seldevel.Alerts;

    internal sealed class PaneInfo
    {
        /// <summary>
        /// Returns the runtime type handle of AlertTemplateDataSource from Seldevel.Alerts, with no
        /// instance needed.
        /// </summary>
        internal static RuntimeTypeHandle HideDevice()
        {
            return typeof(AlertTemplateDataSource).TypeHandle;
        }
    }
}
