/*
 * Guards a List<T> with a ReaderWriterLockSlim, so many readers can run at once while writers are
 * exclusive. Read methods hold the read lock and return a copy or a computed value, or run a
 * callback on a read-only view. Write methods hold the write lock and change Items directly. The
 * lock is created with NoRecursion, so a callback passed in must not call back into the same list,
 * or the lock throws LockRecursionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Utils
{
    public class ConcurrentList<T>
    {
        /// <summary>
        /// Derived classes reach this list directly, outside the private lock.
        /// </summary>
        protected List<T> Items;
        private readonly ReaderWriterLockSlim locker;

        public ConcurrentList()
        {
            Items = new List<T>();
            locker = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        }

        public List<T> GetItems()
        {
            locker.EnterReadLock();
            try
            {
                // ToList returns a new list, so callers can change it freely; the elements
                // themselves are shared.
                return Items.ToList();
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        /// <summary>
        /// The action gets the live list under the write lock, and it must not keep a reference,
        /// since later use would be unlocked.
        /// </summary>
        public void Execute(Action<List<T>> action)
        {
            locker.EnterWriteLock();
            try
            {
                action(Items);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Checking and adding both happen under one write lock, so two threads cannot both find no
        /// match and both add. When nothing matches, sum's result is appended and then returned as
        /// the same enumerable, so a lazy sequence is enumerated again by the caller.
        /// </summary>
        public IEnumerable<T> EnsureSingle(Func<T, bool> match, Func<IEnumerable<T>> sum)
        {
            locker.EnterWriteLock();
            try
            {
                var machIn = Items.Where(match).ToList();

                if (!machIn.Any())
                {
                    var newItems = sum();
                    Items.AddRange(newItems);
                    return newItems;
                }
                else return machIn;
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void Access(Action<IReadOnlyCollection<T>> action)
        {
            locker.EnterReadLock();
            try
            {
                // The read-only wrapper views the live list, so it is only valid inside the
                // callback while the read lock is held.
                action(Items.AsReadOnly());
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public bool TryScan<R>(Func<IReadOnlyCollection<T>, R> pass, out R result)
        {
            // A zero timeout means it does not wait. If a writer holds the lock, it returns false
            // at once with result set to default(R).
            if (locker.TryEnterReadLock(0))
            {
                try
                {
                    result = pass(Items.AsReadOnly());
                    return true;
                }
                finally
                {
                    locker.ExitReadLock();
                }
            }
            else
            {
                result = default(R);
                return false;
            }
        }

        public void RemoveAll(Func<T, bool> a)
        {
            locker.EnterWriteLock();
            try
            {
                // The count of removed items is discarded; callers get no feedback.
                var roCount = Items.RemoveAll(t => a(t));
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void Remove(T a)
        {
            locker.EnterWriteLock();
            try
            {
                var suc = Items.Remove(a);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public T FirstOrDefault(Func<T, bool> pass)
        {
            locker.EnterReadLock();
            try
            {
                return Items.FirstOrDefault(pass);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public T SingleOrDefault(Func<T, bool> pass)
        {
            locker.EnterReadLock();
            try
            {
                // SingleOrDefault throws if more than one item matches, and the finally block
                // still releases the lock.
                return Items.SingleOrDefault(pass);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public bool Any(Func<T, bool> pass)
        {
            locker.EnterReadLock();
            try
            {
                return Items.Any(pass);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public void Add(T item)
        {
            locker.EnterWriteLock();
            try
            {
                Items.Add(item);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public List<T> Where(Func<T, bool> pass)
        {
            locker.EnterReadLock();
            try
            {
                return Items.Where(pass).ToList();
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public void ForEach(Action<T> action)
        {
            locker.EnterReadLock();
            try
            {
                Items.ForEach(action);
            }
            finally
            {
                locker.ExitReadLock();
            }

        }

        public bool Sort(IComparer<T> comparer)
        {
            locker.EnterWriteLock();
            try
            {
                // The sort swaps elements inside Items, so it needs the write lock. It returns
                // true only when some swap happened.
                return Collection.BubbleSort(Items, comparer);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public float Max(Func<T, float> pass)
        {
            locker.EnterReadLock();
            try
            {
                // An empty list yields float.NaN instead of the exception Enumerable.Max would
                // throw.
                return (Items.Any() == false) ? float.NaN : Items.Max(pass);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }        
    }
}
