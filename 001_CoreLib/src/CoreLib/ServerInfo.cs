using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
	public delegate IMetaStuff ServerInfo(PacketGenInfo info, IPacketGeneratorSettings settings);
}
