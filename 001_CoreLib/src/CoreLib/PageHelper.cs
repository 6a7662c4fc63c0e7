namespace CoreLib
{
    using System.Collections.Generic;
    using Seldevel.Model;

    internal sealed class PageHelper
    {
        /// <summary>
        /// Resets the referenced enumerator over a List of ISummaryItem to its default, so it is no
        /// longer tied to any list.
        /// </summary>
        internal static void HideDevice(ref List<ISummaryItem>.Enumerator target)
        {
            target = default(List<ISummaryItem>.Enumerator);
        }
    }
}
