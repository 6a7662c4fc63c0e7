/*
 * Supplies the PathHelper base with an insert into ROUTES of a session ID, popularity and start
 * time that returns the new route's ID, and through FillParameters keeps typed parameters in
 * properties for callers to set.
 */
using System.Data;
using CoreLib;
using Microsoft.Data.Sqlite;

namespace Seldevel.Persistence
{
	public class RouteInsert : PathHelper
	{
		public SqliteParameter SessionParam { get; set; }

		public SqliteParameter PopularityParam { get; set; }

		public SqliteParameter RouteIDParam { get; set; }

		public RouteInsert(SqliteConnection wrapper) : base(wrapper)
		{
		}

		protected override string SqlCommandText => "INSERT INTO ROUTES (" +
												"SessionID, Popularity, TimeStart" +
												") VALUES (" +
												"@SessionID, @Popularity, @TimeStart" +
												") RETURNING ID";

		protected override void FillParameters()
		{
			SessionParam = AddParameter("@SessionID", DbType.Int32);
			PopularityParam = AddParameter("@Popularity", DbType.Int32);
			RouteIDParam = AddParameter("@RouteID", DbType.Int64);
		}
	}
}
