namespace CoreLib
{
    using System;

    internal sealed class AspectContext
    {
        internal static MethodType HideDevice(Exception exception)
        {
            return exception as MethodType;
        }
    }
}
