/*
 * Adds extension helpers for lists and collections, and a disposable wrapper around Monitor.
 * BubbleSort reorders a List in place and reports whether anything moved; Append and
 * ConcurrentBatches build new arrays or lists and leave their source unchanged. Sync.Lock enters
 * the monitor of an object and returns a MonitorLock, and disposing that lock leaves the monitor,
 * so it fits a using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Utils
{
    public static class Collection
    {
        public static void ForEach<T>(this IReadOnlyCollection<T> self, Action<T> action)
        {
            foreach (T item in self)
            {
                action(item);
            }
        }

        /// <summary>
        /// A null comparer falls back to Comparer&lt;T&gt;.Default. Each outer step moves element
        /// i+1 left by adjacent swaps, as in insertion sort. There is no early exit, so a sorted
        /// list is still fully compared. Example: [3,1,2] swaps 3/1 and then 3/2, giving [1,2,3]
        /// and returning true.
        /// </summary>
        public static bool BubbleSort<T>(this List<T> collection, IComparer<T> icomparer)
        {
            if (icomparer == null)
                icomparer = Comparer<T>.Default;

            var sortOccurred = false;
            for (int i = 0; i < collection.Count() - 1; i++)
                for (int j = i + 1; j > 0; j--)
                    if (icomparer.Compare(collection[j - 1], collection[j]) > 0)
                    {
                        T tmp = collection[j - 1];
                        collection[j - 1] = collection[j];
                        collection[j] = tmp;
                        sortOccurred = true;
                    }
            return sortOccurred;
        }

        /// <summary>
        /// The result has Count+1 slots: the originals are copied in order and item goes last.
        /// </summary>
        public static T[] Append<T>(this IList<T> current, T item)
        {
            var resizedCollection = new T[current.Count() + 1];
            current.CopyTo(resizedCollection, 0);
            resizedCollection[current.Count()] = item;

            return resizedCollection;
        }

        /// <summary>
        /// The batch count is the ceiling of Count/batchSize, so 10 items in batches of 4 give 3
        /// lists of 4, 4 and 2. Batches are produced lazily, each skipping from the start.
        /// </summary>
        public static IEnumerable<List<T>> ConcurrentBatches<T>(this IList<T> collection, int batchSize)
        {
            for (int i = 0; i < Math.Ceiling((double)collection.Count / batchSize); i++)
                yield return new List<T>(collection.Skip(batchSize * i).Take(batchSize));
        }
    }

    public static class Sync
    {
        public static MonitorLock Lock(object obj)
        {
            return new MonitorLock(obj);
        }
    }

    /// <summary>
    /// Dispose must run on the thread that built the lock, because Monitor.Exit requires the owning
    /// thread.
    /// </summary>
    public class MonitorLock : IDisposable
    {
        private object locked;
        public MonitorLock(object obj)
        {
            locked = obj;
            Monitor.Enter(obj);
        }

        public void Dispose()
        {
            Monitor.Exit(locked);
        }
    }
}
