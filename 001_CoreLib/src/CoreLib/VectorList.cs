namespace CoreLib
{
    using System;
    using Seldevel.Controller;
    using Seldevel.Model;

    internal sealed class VectorList
    {
        internal static Action<ActivityType> HideDevice(object value)
        {
            return (Action<ActivityType>)value;
        }
    }
}
