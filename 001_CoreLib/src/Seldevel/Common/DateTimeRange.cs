using System;
using System.Net.Http;
using Seldevel.Common;

namespace Seldevel.Common
{
	[Remoting.ConstructClass(Remoting.ConstructType.OneWay)]
	public class DateTimeRange : IDateTimeRange
	{
		public DateTimeRange(DateTime start, DateTime end)
		{
		    Start = start;
			End = end;
		}


		/// <summary>
		/// This is needed for our bastardized Remoting interface
		/// </summary>
		public DateTimeRange()
		{

		}

		public DateTime Start {get; set;}
		public DateTime End {get; set;}
	}
}
