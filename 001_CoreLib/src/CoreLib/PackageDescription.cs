namespace CoreLib
{
	/// <summary>
	/// Stand-in: the session-list statements are not in the code, and the columns they must yield
	/// are read through hidden names (PackageDesigner.CopyBookmark). Each holds a marker, so the
	/// statement fails when run.
	/// </summary>
	static class PackageDescription
	{
		public const string CreateScript = "#PackageDescription.CreateScript";
		public const string ByIdSelectStatement = "#PackageDescription.ByIdSelectStatement";
		public const string SelectStatement = "#PackageDescription.SelectStatement";
	}
}
