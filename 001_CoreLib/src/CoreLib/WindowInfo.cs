using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Utils;
using System.Net.Http;
using System.Threading;
using System.Timers;
using Seldevel.Common;
using System.Linq.Expressions;

namespace CoreLib
{
	/**
	 * This holds an collection of items T that expire. 
	 * The time for each item to expire is sorted in a SimplePriorityQueue which is more performant than SortedDictionaries
	 * 
	 * Because this datastructure does not have thread safety we need to cordinate access to this data using a lock so that
	 * these two datastructures stay consistent
	 * 
	 * The reason for this seperation of concerns is that the items T are relevant to about the length TimeSpan of time so to optimize the 
	 * storage we move the expired entries off of the queue which will move them towards the top of the queue.
	 * */
	public class WindowInfo<T0, currentData> : DomainLayout
	{
		private readonly TimeSpan _cacheMissExpireTime;
		private readonly Priority_Queue.SimplePriorityQueue<T0, DateTimeOffset> _queue;
		private readonly Dictionary<T0, currentData> _cache;
		private readonly System.Threading.ReaderWriterLockSlim _syncObj;

		public WindowInfo(TimeSpan entryExpirationTime)
		{
		    _syncObj = new ReaderWriterLockSlim();
			_cache = new Dictionary<T0, currentData>();
			_cacheMissExpireTime = entryExpirationTime;
			_queue = new Priority_Queue.SimplePriorityQueue<T0, DateTimeOffset>();
		}

		/// <summary>
		/// Takes the write lock even for hits, because the accumulator and the priority refresh
		/// change state. Both callbacks run under the lock and must not call back into this cache.
		/// </summary>
		public currentData JoinBookmark(T0 key, Func<T0, currentData> retrievalFunc, Func<T0, currentData, currentData> accumulator)
		{
			_syncObj.EnterWriteLock();
			try
			{
				currentData info;
				if (_cache.TryGetValue(key, out info))
				{
					info = accumulator(key, info);
					_cache[key] = info;

					// Refresh the entry to keep it alive
					_queue.UpdatePriority(key, DateTimeOffset.UtcNow);
				}
				else
				{
					info = retrievalFunc(key);
					_cache.Add(key, info);
					// The priority is the last access time, so the head of the queue is always the
					// entry that has gone longest without use.
					_queue.Enqueue(key, DateTimeOffset.UtcNow);
				}
				return info;
			}
			finally
			{
				_syncObj.ExitWriteLock();
			}
		}

		public void EnableEditor()
		{
			_syncObj.EnterWriteLock();

			try
			{
				_queue.Clear();
				_cache.Clear();
			}
			finally
			{
				_syncObj.ExitWriteLock();
			}
		}

		public void HideDevice()
		{
			_syncObj.EnterWriteLock();
			try
			{
				var minDate = DateTimeOffset.UtcNow.Subtract(_cacheMissExpireTime);

				// Stops at the first entry that is not expired, because later entries were
				// accessed more recently.
				while (_queue.Count > 0 && _queue.GetPriority(_queue.First) < minDate)
				{
					var item = _queue.Dequeue();
					var done = _cache.Remove(item);
				}
			}
			finally
			{
				_syncObj.ExitWriteLock();
			}
		}

	}
}
