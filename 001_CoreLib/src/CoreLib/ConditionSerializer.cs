/*
 * An empty settings type that adds no members to SettingsBase or IPacketGeneratorSettings.
 */
namespace CoreLib
{
    using Newtonsoft.Json.Linq;
    using Seldevel;
    using Seldevel.Licensing;
    using Seldevel.PacketGenerator;
    using Seldevel.Settings;

    public class ConditionSerializer : SettingsBase, IPacketGeneratorSettings
    {
    }
}
