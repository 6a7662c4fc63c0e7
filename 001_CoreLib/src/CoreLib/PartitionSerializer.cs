using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Seldevel.PacketGenerator;

namespace CoreLib
{
	internal sealed class PartitionSerializer
	{
		/// <summary>The machine's network adapters; one that cannot be read goes to onError and is left out.</summary>
		internal static IEnumerable<StubAttribute> ExtractEditor(Action<Exception> onError)
		{
			var list = new List<StubAttribute>();
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				try
				{
					list.Add(new NetworkInterfaceData(nic));
				}
				catch (Exception e)
				{
					onError(e);
				}
			}
			return list;
		}
	}
}
