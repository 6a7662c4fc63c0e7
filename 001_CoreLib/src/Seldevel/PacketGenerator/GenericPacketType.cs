namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// Kind of packet a registered generator sends; its display name travels in the hub settings
    /// message. No member is named by the code yet.
    /// </summary>
    public enum GenericPacketType
    {
    }
}
