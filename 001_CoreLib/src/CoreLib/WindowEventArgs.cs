/*
 * Supplies the base builder with an insert into POPULARITY linking a route, a host and a hop
 * number, all Int32, with each parameter kept in a property for callers to fill.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
	public class WindowEventArgs : BuilderLayout
	{
		public SqliteParameter RouteParam { get; set; }

		public SqliteParameter HostParam { get; set; }
		
		public SqliteParameter HopParam { get; set; }

		public WindowEventArgs(SqliteConnection wrapper) : base(wrapper)
		{
		}

		/// <summary>
		/// RETURNING ROUTEID yields that column of the new row.
		/// </summary>
		protected override string SqlCommandText => "INSERT INTO POPULARITY (" +
												"Route, Host, HopNumber" +
												") VALUES (" +
												"@Route, @Host, @HopNumber" +
												") RETURNING ROUTEID";

		protected override void FillParameters()
		{
			RouteParam = AddParameter("@Route", DbType.Int32);
			HostParam = AddParameter("@Host", DbType.Int32);
			HopParam = AddParameter("@HopNumber", DbType.Int32);
		}
	}
}
