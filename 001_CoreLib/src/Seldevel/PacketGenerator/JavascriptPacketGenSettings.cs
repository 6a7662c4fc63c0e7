/*
 * Settings type whose only setting is an ExpandoObject, so its keys aren't fixed in code.
 */
using Seldevel.Settings;
using System.Dynamic;

namespace Seldevel.PacketGenerator
{
    public class JavascriptPacketGenSettings : SettingsBase, IPacketGeneratorSettings
    {
        [Setting]
        public ExpandoObject Settings { get; set; }
    }
}
