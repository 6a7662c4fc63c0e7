using System.Collections.Generic;

namespace CoreLib
{
	public interface Icon
	{
		IList<PluginLoader> HideDevice();
	}
}
