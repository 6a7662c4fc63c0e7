using System.Collections.Generic;
using System.Threading.Tasks;
using Seldevel.Licensing;

// Moved here from AspectHelper.cs: the contracts of the licence path (server client, stored
// settings and trial stores, licence events).
namespace CoreLib
{
public interface AspectHelper
{
	Task<string> HideDevice(Dictionary<string, string> keywordsInitialized);
	Task<string> JoinBookmark(string keywordsInitialized, bool currentData);
	Task EnableEditor(string keywordsInitialized);
}
public delegate void AssemblyHelper(ILicense license);
public interface DatabaseSet
{
	byte[] HideDevice();
	void JoinBookmark(byte[] keywordsInitialized);
	/// <summary>
	/// EncryptionKey is exposed read-only. Changing it does not re-encrypt the bytes already
	/// produced by HideDevice.
	/// </summary>
	string EncryptionKey { get; }
}
public delegate void FunctionDictionary(ILicense license);
public interface ProjectProvider
{
	void HideDevice(SolutionFactory keywordsInitialized);
	SolutionFactory JoinBookmark();
	void EnableEditor();
	IEnumerable<DatabaseSet> UnregisterServer { get; }
}
}
