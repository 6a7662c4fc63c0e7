/*
 * Creates Routes, SampleSets and Comments together in the constructor and reports the first and
 * last timestamps held in SampleSets.InsertBuilder. EnableEditor empties SampleSets and the route
 * queue but leaves Comments as they are.
 */
using System;
using System.Linq;
using Remoting;
using Utils;

namespace CoreLib
{
	public class DatabaseManager
	{
		public DateTime HideDevice
		{
			get
			{
				System.DateTime dateTime = this.SampleSets.InsertBuilder.FirstOrDefault<System.DateTime>();
				System.DateTime emptyTime = default(System.DateTime);
				StoreTable.HideDevice(ref emptyTime);
				// The first timestamp is replaced by DateTime.MaxValue when
				// PluginConverter.HideDevice matches it against the value that
				// StoreTable.HideDevice writes into emptyTime.
				if (PluginConverter.HideDevice(dateTime, emptyTime))
				{
					dateTime = DateTime.MaxValue;
				}
				return dateTime;
			}
		}

		/// <summary>
		/// LastOrDefault yields default(DateTime) when InsertBuilder is empty.
		/// </summary>
		public DateTime JoinBookmark => Enumerable.LastOrDefault<DateTime>(this.SampleSets.InsertBuilder);

		public DialogQueue Routes
		{
			get;
			private set;
		}

		public QueueEditor SampleSets
		{
			get;
			private set;
		}

		public EmulatorTable Comments
		{
			get;
			private set;
		}

		public DatabaseManager()
		{
			this.Routes = new DialogQueue();
			this.SampleSets = new QueueEditor();
			this.Comments = new EmulatorTable();
		}

		public void EnableEditor()
		{
			this.SampleSets.Clear();
			this.Routes.ClearQueue();
		}
	}
}
