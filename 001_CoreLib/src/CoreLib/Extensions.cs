/*
 * Adds a deduplicating reverse-DNS lookup and a compact Guid text encoder. ResolveDnsNameAsync
 * keeps one pending Task per address in a concurrent dictionary and runs each lookup through a
 * shared limiter. It removes the entry when the task finishes, so results are not cached and a
 * later call starts a new lookup. The Guid helpers encode the 16 Guid bytes as z-base-32 text.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using Utils;
using System.Linq;

namespace CoreLib
{
	public static class ConditionSet
	{
		private static readonly ConcurrentDictionary<IPAddress, Task<string>> _dnsTasks=  new ConcurrentDictionary<IPAddress, Task<string>>();

		private static readonly Utils.ContextEventArgsStubResolver _hostLimiter = new Utils.ContextEventArgsStubResolver(StreamEventArgs.HideDevice(55673), 40, TimeSpan.FromSeconds(15));
		private static readonly object _syncObj = new object();

		public static Task<string> ResolveDnsNameAsync(this ToolbarList dns, IPAddress address)
		{
			Task<string> querying;
			// Lock-free fast path: a caller asking for an address already being looked up gets the
			// same pending task.
			if (_dnsTasks.TryGetValue(address, out querying))
			{
				return querying;
			}
			lock (_syncObj)
			{
				// Passing false asks the resolver not to throw, and FirstOrDefault yields null
				// when no name comes back.
				querying = _hostLimiter.UnregisterServer(() => dns.HideDevice(address, false).FirstOrDefault());
				if (_dnsTasks.TryAdd(address, querying))
				{
					// Cleanup runs however the task ends, so the dictionary only ever holds
					// lookups still in flight.
					var t = querying.ContinueWith(_=>
					{
						Task<string> removed;
						var done = _dnsTasks.TryRemove(address, out removed);
					});
				}
				return querying;
			}
		}
	}

	public static class ImageTree
	{
		public static string HideDevice(this Guid guid)
		{
			return Wiry.Base32.Base32Encoding.ZBase32.GetString(guid.ToByteArray());
		}

		public static string JoinBookmark()
		{
			return HideDevice(Guid.NewGuid());
		}
	}
}
