namespace CoreLib
{
	/// <summary>
	/// Stand-in: the type this check looks for is not known, so it matches nothing and template
	/// values keep Jint's own conversion.
	/// </summary>
	internal sealed class SymbolLoader
	{
		internal static object HideDevice(object value) => null;
	}
}
