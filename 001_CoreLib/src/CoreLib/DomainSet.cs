using System;
using System.Net;

namespace CoreLib
{
	/// <summary>
	/// The implementation is disposable, and the caller must dispose it once lookups are finished.
	/// </summary>
	public interface DomainSet : IDisposable
	{
		string[] HideDevice(IPAddress keywordsInitialized, bool currentData);
	}
}
