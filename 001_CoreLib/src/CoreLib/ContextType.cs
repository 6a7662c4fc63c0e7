/*
 * Supplies the base builder with an insert into SESSIONS whose ID column is given explicitly, and
 * registers both values as Int64 parameters kept in properties for callers to set.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
	public class ContextType : BuilderLayout
	{
		public SqliteParameter IDParam { get; set; }

		public SqliteParameter LastHubSampleSetIDParam { get; set; }

		public ContextType(SqliteConnection wrapper) : base(wrapper)
		{
		}

		protected override string SqlCommandText => "INSERT INTO SESSIONS (" +
												"ID, LastHubSampleSetID" +
												") VALUES (" +
												"@ID, @LastHubSampleSetID" +
												") RETURNING ID";

		protected override void FillParameters()
		{
			IDParam = AddParameter("@ID", DbType.Int64);
			LastHubSampleSetIDParam = AddParameter("@LastHubSampleSetID", DbType.Int64);
		}
	}
}
