namespace Seldevel.PacketGenerator
{
    using Newtonsoft.Json.Linq;

    public interface IPacketGeneratorSettings
    {
        JObject SerializeAsJObject();
    }
}
