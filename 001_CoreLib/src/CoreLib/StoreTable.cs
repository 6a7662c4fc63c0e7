namespace CoreLib
{
    using System;

    internal sealed class StoreTable
    {
        internal static void HideDevice(ref DateTime target)
        {
            target = default(DateTime);
        }
    }
}
