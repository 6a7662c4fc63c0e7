/*
 * Describes one packet generator: its ID, name, packet type and required license mode, plus
 * factories that build the generator and its settings.
 */
namespace Seldevel.PacketGenerator
{
    using System;

    using Newtonsoft.Json.Linq;

    using Seldevel.Licensing;
    using Seldevel.Settings;

    using CoreLib;

    public class PacketGenInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public GenericPacketType GenericPacketType { get; set; }
        public LicenseStatusMode RequiredLicenseMode { get; set; }
        public JObject OtherParameters;
        public ServerInfo SettingMetaFactory { get; set; }
        public Func<PacketGenInfo, IPacketGenerator> CreateGenerator { get; set; }
        public Func<PacketGenInfo, IPacketGeneratorSettings> CreateSettings { get; set; }

        /// <summary>
        /// Each call builds a new settings object through CreateSettings and passes it, together
        /// with this description, to SettingMetaFactory.
        /// </summary>
        public IMetaStuff GetSettingMeta()
        {
            return SettingMetaFactory(this, CreateSettings(this));
        }
    }
}
