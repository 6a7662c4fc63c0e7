namespace CoreLib
{
    using System;

    internal sealed class PluginConverter
    {
        internal static bool HideDevice(DateTime left, DateTime right)
        {
            return left == right;
        }
    }
}
