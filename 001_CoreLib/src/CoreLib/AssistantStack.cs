namespace CoreLib
{
    using System;

    internal sealed class AssistantStack
    {
        internal static PluginSite HideDevice(Exception exception)
        {
            return exception as PluginSite;
        }
    }
}
