/*
 * Extension helpers that pick the element with the largest or smallest key, plus a hand-built lazy
 * enumerator that cuts a sequence into consecutive chunks of a fixed size. The pickers sort the
 * whole sequence and take the first item, so an empty source yields default(T). The chunk
 * enumerator is a state machine. It validates and opens the source on the first MoveNext, builds
 * each chunk as a fresh List, and holds one look-ahead item between calls.
 */
namespace CoreLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public static class PageStack
    {
        public static T JoinBookmark<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            if (source == null)
            {
                throw new NullReferenceException(StreamEventArgs.HideDevice(56083));
            }

            // OrderByDescending is stable, so among tied maximum keys the earliest in source order
            // wins; the full sort costs O(n log n).
            return source.OrderByDescending(keySelector).FirstOrDefault();
        }

        public static T EnableEditor<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            if (source == null)
            {
                throw new NullReferenceException(StreamEventArgs.HideDevice(56083));
            }

            // The same stable-sort rule applies: the earliest of tied minimum keys is returned.
            return source.OrderBy(keySelector).FirstOrDefault();
        }

        private sealed class PaneSet<T0> : IEnumerable<IEnumerable<T0>>, IEnumerable, IEnumerator<IEnumerable<T0>>, IDisposable, IEnumerator
        {
            /// <summary>
            /// States: -2 built but not yet enumerated, 0 ready to start, -3 source enumerator
            /// open, 1 suspended holding one look-ahead item, 2 final chunk returned, -1 finished.
            /// </summary>
            private int state;
            private IEnumerable<T0> current;
            private int initialThreadId;
            private IEnumerable<T0> source;
            /// <summary>
            /// GetEnumerator copies these public arguments into source and size, so each
            /// enumeration starts from them.
            /// </summary>
            public IEnumerable<T0> sourceArgument;
            private int size;
            public int sizeArgument;
            private IEnumerator<T0> enumerator;
            private T0 item;

            [System.Diagnostics.DebuggerHidden]
            public PaneSet(int state)
            {
                this.state = state;
                this.initialThreadId = Environment.CurrentManagedThreadId;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only states -3 and 1 have the source enumerator open, so only they need
                // disposal; DisposeEnumerator also sets the state to -1.
                switch (this.state)
                {
                    case -3:
                    case 1:
                        try
                        {
                        }
                        finally
                        {
                            this.DisposeEnumerator();
                        }
                        break;
                }
            }

            bool IEnumerator.MoveNext()
            {
                bool succeeded = false;
                try
                {
                    List<T0> list;
                    switch (this.state)
                    {
                        case 0:
                            this.state = -1;
                            if (this.source == null)
                            {
                                throw new NullReferenceException(StreamEventArgs.HideDevice(56083));
                            }
                            if (this.size < 0)
                            {
                                // These checks run on the first MoveNext rather than at creation,
                                // so a null source or negative size surfaces only once enumeration
                                // starts.
                                throw new ArgumentException(string.Format(StreamEventArgs.HideDevice(110790), this.size));
                            }
                            list = new List<T0>();
                            this.enumerator = this.source.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            // When resuming after a full chunk, the item that overflowed it starts
                            // the next chunk.
                            this.state = -3;
                            list = new List<T0>();
                            list.Add(this.item);
                            this.item = default(T0);
                            break;
                        case 2:
                            this.state = -1;
                            succeeded = true;
                            return false;
                        default:
                            succeeded = true;
                            return false;
                    }

                    // Trace with source 1,2,3,4,5 and size 2. Items 1 and 2 fill the list; reading
                    // 3 finds it full, so [1,2] is yielded and 3 is held. The next call yields
                    // [3,4] and holds 5. Then the source ends, [5] is yielded with state 2, and
                    // the following call returns false.
                    while (this.enumerator.MoveNext())
                    {
                        this.item = this.enumerator.Current;
                        if (list.Count >= this.size)
                        {
                            this.current = list;
                            this.state = 1;
                            succeeded = true;
                            return true;
                        }
                        list.Add(this.item);
                        this.item = default(T0);
                    }

                    this.DisposeEnumerator();
                    this.enumerator = null;
                    // A resumed chunk always starts with the held item, so the list is empty here
                    // only when the source had no items; then no chunk is yielded.
                    if (!list.Any())
                    {
                        succeeded = true;
                        return false;
                    }
                    this.current = list;
                    this.state = 2;
                    succeeded = true;
                    return true;
                }
                finally
                {
                    // An exception leaves succeeded false, so the source enumerator is disposed
                    // before the exception propagates.
                    if (!succeeded)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposeEnumerator()
            {
                this.state = -1;
                if (this.enumerator != null)
                {
                    this.enumerator.Dispose();
                }
            }

            IEnumerable<T0> IEnumerator<IEnumerable<T0>>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator<IEnumerable<T0>> IEnumerable<IEnumerable<T0>>.GetEnumerator()
            {
                PageStack.PaneSet<T0> enumerable;
                // The first enumeration on the creating thread reuses this instance; any other
                // gets a fresh one, so separate enumerations do not share state.
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    enumerable = this;
                }
                else
                    enumerable = new PageStack.PaneSet<T0>(0);

                enumerable.source = this.sourceArgument;
                enumerable.size = this.sizeArgument;
                return enumerable;
            }

            [System.Diagnostics.DebuggerHidden]
            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<IEnumerable<T0>>)this).GetEnumerator();
            }
        }
    }
}
