namespace CoreLib
{
    using System;

    internal sealed class DeviceList
    {
        internal static void HideDevice(ref ArraySegment<OutlineSerializer> target)
        {
            target = default(ArraySegment<OutlineSerializer>);
        }
    }
}
