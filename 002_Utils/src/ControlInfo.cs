using System;
using System.Collections.Generic;
using System.Threading;

namespace Utils
{
    /// <summary>
    /// A list guarded by a spin lock. _lock is 1 while held and 0 when free, and every member that
    /// touches con takes it first.
    /// </summary>
    public class ControlInfo<T>
    {
        private List<T> con = new List<T>();

        private int _lock;
        
        private long _queStarted;

        public ControlInfo()
        {
            Thread.MemoryBarrier();
        }

        public long TimesStarted
        {
            get { return _queStarted; }
        }

        /// <summary>
        /// Get the number of items in the queue.
        /// </summary>
        public int Count()
        {
            // Spins until it swaps 0 for 1. Waiting burns CPU instead of blocking, so the work
            // done while holding the lock must stay short.
            while (Interlocked.CompareExchange(ref _lock, 1, 0) == 1) { }

            int count = con.Count;

            // Interlocked.Exchange releases the lock with a full fence, so changes to con are
            // visible before another thread can take it.
            Interlocked.Exchange(ref _lock, 0);
            Thread.MemoryBarrier();

            return count;
        }

        /// <summary>
        /// Add an item to the queue.
        /// </summary>
        /// <param name="data">The item.</param>
        public void Enqueue(T data)
        {
            while (Interlocked.CompareExchange(ref _lock, 1, 0) == 1) { }

            con.Add(data);

            Interlocked.Exchange(ref _lock, 0);
            Thread.MemoryBarrier();
        }

        /// <summary>
        /// Peek the first item in the queue which matches the specified
        /// predicate.
        /// </summary>
        /// <param name="match">The predicate.</param>
        /// <param name="data">The item.</param>
        /// <returns>True if an item was found, false otherwise.</returns>
        public bool Peek(Func<T, bool> match, out T data)
        {
            while (Interlocked.CompareExchange(ref _lock, 1, 0) == 1) { }

            data = default(T);
            var retVal = false;

            try
            {
                // match runs while the lock is held. The lock is not re-entrant, so a predicate
                // that calls back into this object spins forever.
                for (var i = 0; i < con.Count; i++)
                {
                    if (match(con[i]))
                    {
                        data = con[i];
                        retVal = true;

                        break;
                    }  
                }
            }
            finally
            {
                // Released in finally so that a throwing predicate does not leave the lock held.
                Interlocked.Exchange(ref _lock, 0);
                Thread.MemoryBarrier();
            }

            return retVal;
        }

        /// <summary>
        /// Dequeue the first item in the queue which matches the specified
        /// predicate.
        /// </summary>
        /// <param name="match">The predicate</param>
        /// <param name="data">The item.</param>
        /// <returns>True if an item was found, false otherwise.</returns>
        public bool Dequeue(Func<T, bool> match, out T data)
        {
            while (Interlocked.CompareExchange(ref _lock, 1, 0) == 1) { }

            // With no match, data stays default(T) and false is returned.
            data = default(T);
            var retVal = false;

            try
            {
                for (var i = 0; i < con.Count; i++)
                {
                    if (match(con[i]))
                    {
                        data = con[i];
                        // Only the first matching item is removed, and the remaining items keep
                        // their order.
                        con.RemoveAt(i);
                        retVal = true;

                        break;
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _lock, 0);
                Thread.MemoryBarrier();
            }

            return retVal;
        }
    }
}
