namespace CoreLib
{
    using System;

    internal sealed class PartitionLayout
    {
        /// <summary>
        /// Casts an object to an EventHandler of PacketGenerator's PacketInformation; null passes,
        /// and other types throw InvalidCastException.
        /// </summary>
        internal static EventHandler<Seldevel.PacketGenerator.PacketInformation> HideDevice(object value)
        {
            return (EventHandler<Seldevel.PacketGenerator.PacketInformation>)value;
        }
    }
}
