using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// Holds no settings of its own; it inherits everything from SettingsBase.
    /// </summary>
    public class VectorTree : SettingsBase, IPacketGeneratorSettings
    {
    }
}
