/*
 * Describes one insert into the HOSTS table for the BuilderLayout base: the SQL text below, plus
 * FillParameters, which registers typed parameters through AddParameter and keeps each returned
 * parameter in a public property so callers can assign values by field rather than by parameter
 * name.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
	public class AssemblyLayout : BuilderLayout
	{
		public SqliteParameter IDParam { get; set; }

		public SqliteParameter IPParam { get; set; }

		public SqliteParameter DNSParam { get; set; }

		public SqliteParameter DescriptionParam { get; set; }

		public SqliteParameter HostIDParam { get; set; }

		public SqliteParameter UpdateNumber { get; set; }
		
		public AssemblyLayout(SqliteConnection wrapper) : base(wrapper)
		{
		}

		/// <summary>
		/// RETURNING ID makes the insert yield the new HOSTS row's ID as a result row.
		/// </summary>
		protected override string SqlCommandText => "INSERT INTO HOSTS (" +
												"SessionID, IP, DNS, Description, TimeStart, TimeLastUpdated, UpdateNumber, HopNumber" +
												") VALUES (" +
												"@SessionID, @IP, @DNS, @Description, @TimeStart, @TimeLastUpdated, @UpdateNumber, @HopNumber" +
												") RETURNING ID";

		protected override void FillParameters()
		{
			IDParam = AddParameter("@ID", DbType.Int32);
			IPParam = AddParameter("@IP", DbType.String);
			DNSParam = AddParameter("@DNS", DbType.String);
			DescriptionParam = AddParameter("@Description", DbType.String);
			HostIDParam = AddParameter("@HopNumber", DbType.Int32);
			UpdateNumber = AddParameter("@UpdateNumber", DbType.Int64);
		}
	}
}
