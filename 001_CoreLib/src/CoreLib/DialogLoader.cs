namespace CoreLib
{
	/// <summary>Exposed to template scripts by type name; no member of it is known.</summary>
	public static class DialogLoader
	{
	}
}
