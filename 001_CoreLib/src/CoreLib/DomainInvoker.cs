namespace CoreLib
{
    using System;
    using Seldevel.Controller;
    using Seldevel.Model;

    internal sealed class DomainInvoker
    {
        internal static IDisposable HideDevice(ISummary summary)
        {
            return summary as IDisposable;
        }
    }
}
