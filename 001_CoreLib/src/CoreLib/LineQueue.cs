namespace CoreLib
{
    using System;

    internal sealed class LineQueue
    {
        internal static IFormatProvider keywordsInitialized;
    }
}
