/*
 * Supplies the base builder with an insert into POPULARITY of an explicit ID and a popularity
 * value, both Int32, with each parameter kept in a property; RETURNING ID yields the stored row's
 * ID.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
	public class NetworkDesigner : BuilderLayout
	{
		public SqliteParameter IDParam { get; set; }
		public SqliteParameter PopularityParam { get; set; }

		public NetworkDesigner(SqliteConnection wrapper) : base(wrapper)
		{
		}
		protected override string SqlCommandText => "INSERT INTO POPULARITY (" +
												"ID, Popularity" +
												") VALUES (" +
												"@ID, @Popularity" +
												") RETURNING ID";
		protected override void FillParameters()
		{
			IDParam = AddParameter("@ID", DbType.Int32);
			PopularityParam = AddParameter("@Popularity", DbType.Int32);
		}
	}
}
