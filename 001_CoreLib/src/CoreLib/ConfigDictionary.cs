/*
 * Supplies the base builder with an insert into POPULARITY carrying a start date, end date,
 * session ID and host ID, and registers one typed parameter for each through FillParameters,
 * keeping them in properties for callers to fill.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
	public class ConfigDictionary : BuilderLayout
	{
		public SqliteParameter StartDateParam { get; set; }

		public SqliteParameter EndDataParam { get; set; }
		
		public SqliteParameter SessionDbIDParam { get; set; }

		public SqliteParameter HostDbIDParam { get; set; }

		public ConfigDictionary(SqliteConnection wrapper) : base(wrapper)
		{
		}

		protected override string SqlCommandText => "INSERT INTO POPULARITY (" +
												"StartDate, EndDate, SessionDbID, HostDbID" +
												") VALUES (" +
												"@StartDate, @EndDate, @SessionDbID, @HostDbID" +
												") RETURNING ROUTEID";

		protected override void FillParameters()
		{
			// Both dates use DbType.Int64, so they are bound as integers rather than as date
			// types.
			StartDateParam = AddParameter("@StartDate", DbType.Int64);
			EndDataParam = AddParameter("@EndDate", DbType.Int64);
			SessionDbIDParam = AddParameter("@SessionDbID", DbType.Int32);
			HostDbIDParam = AddParameter("@HostDbID", DbType.Int32);
		}
	}
}
