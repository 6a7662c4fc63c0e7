/*
 * Supplies the base builder with an insert into POPULARITY pairing an explicit ID with a route ID,
 * registering both as Int32 parameters kept in properties for callers to set.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
	public class ResourceFactory : BuilderLayout
	{
		public SqliteParameter IDParam { get; set; }

		public SqliteParameter RouteIDParam { get; set; }

		public ResourceFactory(SqliteConnection wrapper) : base(wrapper)
		{
		}

		protected override string SqlCommandText => "INSERT INTO POPULARITY (" +
												"ID, RouteID" +
												") VALUES (" +
												"@ID, @RouteID" +
												") RETURNING ID";

		protected override void FillParameters()
		{
			IDParam = AddParameter("@ID", DbType.Int32);
			RouteIDParam = AddParameter("@RouteID", DbType.Int32);
		}
	}
}
