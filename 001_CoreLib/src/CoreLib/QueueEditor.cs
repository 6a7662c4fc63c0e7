/*
 * Keeps traces keyed by trace time. InsertBuilder is indexed as the ordered keys and CleanMemory
 * as the traces at the same positions. AddTrace pushes a colliding time one tick later until it
 * fits, and GetIndexRange turns a time window into an inclusive index range using BinarySearch.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
	public class QueueEditor : DomainStream<DateTime, OutlineSerializer>
	{
		private ImageInfo mostRecentlyUsedRoute;

		public QueueEditor()
		{
			this.MostRecentlyUsedRoute = QueueTable.keywordsInitialized;
		}

		public ImageInfo MostRecentlyUsedRoute
		{
			get { return mostRecentlyUsedRoute; }
			set { mostRecentlyUsedRoute = value; }
		}

		public bool AddTrace(OutlineSerializer queue)
		{
			var success = true;
			// The callback shifts the time one tick later and retries recursively, so repeated
			// times become t, t+1 tick, t+2 ticks. The result is false if any retry happened.
			this.ReduceGroup(queue.TraceDatime, queue, (key, value) =>
			{
				queue.TraceDatime = queue.TraceDatime.AddTicks(1); //make trace datetime unique
				this.AddTrace(queue); //add again
				success = false;
			});

			return success;
		}

		public int BinarySearch(DateTime key)
		{
			int lower = 0;
			int upper = base.Count - 1;
			while (lower <= upper)
			{
				int middle = lower + (upper - lower) / 2;

				if (key < InsertBuilder[middle])
					upper = middle - 1;
				else if (key > InsertBuilder[middle])
					lower = middle + 1;
				else
					return middle;

			}
			// When the key is absent, the result is the complement of the insertion point. For
			// example, with keys [10,20,30] and key 25 the loop ends with lower 2 and returns ~2 =
			// -3.
			return ~lower;
		}

		/// <summary>
		/// Returns how many traces were skipped because their time was already a key; unlike
		/// AddTrace, no time is shifted.
		/// </summary>
		public int AddMissing(IEnumerable<OutlineSerializer> queues)
		{
			int failCount = 0;
			foreach (var queue in queues)
			{
				if (!base.ContainsKey(queue.TraceDatime))
					base.Add(queue.TraceDatime, queue);
				else
					failCount++;
			}

			return failCount;
		}

		// make sure
		// 1.traceDatimeStart < traceDatimeEnd
		// 2.TraceDatimeStart <= returnedIndex1
		// 3. returnedIndex2 <= TraceDatimeEnd
		// if TraceDatimeStart and TraceDatimeEnd is between dealiest and latest key, return the index range between TraceDatimeStart and TraceDatimeEnd
		public void GetIndexRange(DateTime traceDatimeStart, DateTime traceDatimeEnd, out int returnedIndex1, out int returnedIndex2)
		{
			if (base.Count == 0 || traceDatimeStart > InsertBuilder[base.Count - 1])
			{
				returnedIndex1 = returnedIndex2 = -1;
				return;
			}

			returnedIndex1 = BinarySearch(traceDatimeStart);
			returnedIndex2 = BinarySearch(traceDatimeEnd);
			// The start rounds up to the next key and the end rounds down to the previous key. For
			// example, keys [10,20,30] with the window 15..25 give index 1 for both.
			if (returnedIndex1 < 0)
				returnedIndex1 = ~returnedIndex1;

			if (returnedIndex2 < 0)
				returnedIndex2 = ~returnedIndex2 - 1;

			// A window that ends before the first key contains no trace.
			if (returnedIndex2 < 0)
			{
				returnedIndex1 = returnedIndex2 = -1;
				return;
			}

			if (returnedIndex1 == base.Count)
				returnedIndex1 = 0;

			if (returnedIndex2 == base.Count)
				returnedIndex2 = base.Count - 1;

			// If the last selected trace is a start trace whose interval runs past the window end,
			// it is dropped from the range.
			var queue = CleanMemory[returnedIndex2];
			if (queue.IsStartTrace)
			{
				DateTime peek = queue.TraceDatime + queue.TraceInterval;
				if (traceDatimeEnd < peek)
					returnedIndex2--;
			}

			// If the adjustments leave an empty range, both indices are reported as -1.
			if (returnedIndex2 < returnedIndex1)
				returnedIndex2 = returnedIndex1 = -1;
		}
	}
}
