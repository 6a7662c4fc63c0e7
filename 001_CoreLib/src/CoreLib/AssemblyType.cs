using Seldevel.Model;

namespace CoreLib
{
	public delegate void AssemblyType(IHostNameResolutionArgs args);
}
