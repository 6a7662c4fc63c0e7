using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
	/// <summary>
	/// Since the context is disposable, whoever obtains it must dispose it after its returned tasks
	/// complete.
	/// </summary>
	public interface SolutionContext : IDisposable
	{
		/// <summary>
		/// The CancellationToken is the final argument, and the returned Task ends in the cancelled
		/// state when cancellation is observed. Implementations are disposable, so callers own the
		/// instance and must dispose it after the awaited call completes.
		/// </summary>
		Task<DirectoryQueue> HideDevice(IPAddress keywordsInitialized, IPAddress currentData, byte logID, byte queryHeader, int handlerHandle, byte[] currentAddress, CancellationToken versionCount);
	}
}
