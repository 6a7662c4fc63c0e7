using Seldevel.Common;

// PartitionStack and DomainLayout moved here from AspectHelper.cs: the product information that
// EmulatorSite (Gamepad.cs) holds, and the objects GroupList ticks.
namespace CoreLib
{
public interface DomainLayout
{
	void HideDevice();
}
public interface PartitionStack
{
	ProductOS ProductOS { get; }
	DomainResolver AboutInfo { get; }
	ViewAttribute PP2Platform { get; }
	string AppDataFolder { get; }
	string EnableEditor { get; }
	string HideDevice { get; }
	string JoinBookmark { get; }
}
/// <summary>
/// The product's feature set, held by EmulatorSite.Features; nothing in the tree reads a member of it.
/// </summary>
public class ViewHelper
{
}
}
