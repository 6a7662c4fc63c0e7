using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
	/// <summary>
	/// As a delegate with a return value, only the final handler's IMetaStuff is returned when several
	/// are combined.
	/// </summary>
	public delegate IMetaStuff ServerInfo(PacketGenInfo info, IPacketGeneratorSettings genSettings);
}
