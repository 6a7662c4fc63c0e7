using Microsoft.Data.Sqlite;

namespace CoreLib
{
	/// <summary>
	/// This builder uses the same HOSTS insert as AssemblyLayout. It overrides no FillParameters, so
	/// it creates none of its parameters itself.
	/// </summary>
	internal class ProcessLayout : BuilderLayout
	{
		public SqliteParameter SessionParam { get; set; }

		public SqliteParameter RouteIDParam { get; set; }

		public ProcessLayout(SqliteConnection wrapper) : base(wrapper)
		{
		}

		protected override string SqlCommandText => "INSERT INTO HOSTS (" +
												"SessionID, IP, DNS, Description, TimeStart, TimeLastUpdated, UpdateNumber, HopNumber" +
												") VALUES (" +
												"@SessionID, @IP, @DNS, @Description, @TimeStart, @TimeLastUpdated, @UpdateNumber, @HopNumber" +
												") RETURNING ID";

		protected override void FillParameters()
		{
		}
	}
}
