using Remoting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Seldevel.Model;

namespace CoreLib
{
	/// <summary>
	/// Queue of routes whose RouteID is assigned from a counter that only grows, so ids stay unique
	/// within this queue.
	/// </summary>
	public class DialogQueue
	{
		private const long InitQueueID = -1;

		private long queueID = 0; //unique id of route queue
		private List<ImageInfo> queue = new List<ImageInfo>(4);

		public DialogQueue(int queueID)
		{
			this.queueID = queueID;
		}

		public DialogQueue()
		{
		}

		private long CreateQueueID()
		{
			// Interlocked makes the increment atomic; the first id issued is the starting value
			// plus one.
			return Interlocked.Increment(ref queueID);
		}

		public long QueueID
		{
			get { return queueID; }
		}

		public ReadOnlyCollection<ImageInfo> Queue
		{
			get { return queue.AsReadOnly(); }
		}

		public void SetQueueID(long queueID)
		{
			this.queueID = queueID;
		}

		public void RemoveRoute(ImageInfo route)
		{
			lock (queue)
			{
				this.queue.Remove(route);
			}
		}

		public void ClearQueue()
		{
			lock (queue)
			{
				queue.Clear();
			}
		}

		public void AddNewRoute(ImageInfo route)
		{
			// Rejects adding while the id counter still holds the -1 marker.
			if (queueID == InitQueueID)
				throw new Exception(ScreenCore.Find(328)); //"Base queue ID is not inited."

			lock (queue)
			{
				route.RouteID = this.CreateQueueID();
				this.queue.Add(route);
			}
		}

		public bool AddRoute(ImageInfo item)
		{
			lock (queue)
			{
				// A second item with the same RouteID and DbID is rejected with an exception; the
				// same instance is ignored.
				var todo = queue.FirstOrDefault(route => route.RouteID == item.RouteID);
				if (todo != null)
				{
					if (todo.DbID == item.DbID &&
						todo.RouteID == item.RouteID)
						if (item == todo)
							return false;
						else
							throw new ArgumentException(ScreenCore.Find(540));
				}

				// Same RouteID with a different DbID is ignored and reported as not added.
				if (todo != null)
					return false;

				if (queueID != InitQueueID)
				{
					//if original route's queue id
					if (item.RouteID > this.queueID)
						this.queueID = item.RouteID; //update this.queueID to original route's queue id
				}
				queue.Add(item);
				return true;
			}
		}

		public ImageInfo FindRouteByDbID(long dbID)
		{
			lock (queue)
			{
				for (int n = 0; n < queue.Count; n++)
				{
					if (queue[n].DbID == dbID)
						return queue[n];
				}

				return QueueTable.keywordsInitialized;
			}
		}

		public ImageInfo FindRoute(long routeId)
		{
			lock (queue)
			{
				return queue.FirstOrDefault(route => route.RouteID == routeId);
			}
		}

		/// <summary>
		/// The stored route with the same hosts. It is unknown when none is stored or when only one
		/// trace points at it: the route was first seen with that trace.
		/// </summary>
		public ImageInfo FindRouteFor(ImageInfo route, out bool unknown)
		{
			lock (queue)
			{
				var sameRoute = queue.FirstOrDefault(model => model.Hosts.HasSameHosts(route.Hosts));
				unknown = sameRoute == null || sameRoute.Popularity <= 1;
				return sameRoute;
			}
		}

		public ImageInfo FindOrAddRoute(ImageInfo route, out bool found)
		{
			lock (queue)
			{
				found = false;
				// The route is marked complete even when an existing route with the same hosts is
				// returned instead.
				route.IsComplete = true;

				var sameRoute = queue.Where(
					model =>
						model.Hosts.HasSameHosts(route.Hosts)
					).FirstOrDefault();

				if (sameRoute != null)
				{
					found = true;
					return sameRoute;
				}

				// Lock is reentrant, so calling AddNewRoute while holding it is allowed.
				this.AddNewRoute(route);
				return route;
			}
		}
	}
}
