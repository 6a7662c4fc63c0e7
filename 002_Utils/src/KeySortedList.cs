/*
 * Builds a SortedList from two parallel lists, pairing keys and values by index and ordering the
 * pairs by key. GroupingQueue wraps the lists as a dictionary so that the SortedList constructor
 * can take them. Only Count, Keys and Values read the wrapped lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Utils
{
    public static class KeySortedList
    {
        /// <summary>
        /// Keys use the default comparer, and a key listed twice makes the SortedList constructor
        /// throw ArgumentException. Example: keys [3, 1] with values [a, b] give the order 1→b,
        /// 3→a.
        /// </summary>
        public static SortedList<TKey, TValue> Invoke<TKey, TValue>(List<TKey> Keys, List<TValue> Vals)
        {
            return new SortedList<TKey, TValue>(new GroupingQueue<TKey, TValue>(Keys, Vals));
        }

        public class GroupingQueue<TKey, TValue> : IDictionary<TKey, TValue>
        {
            /// <summary>
            /// Both lists are held by reference, so later changes to the caller's lists show
            /// through Count, Keys and Values.
            /// </summary>
            private IList<TKey> _keys;
            private IList<TValue> _vals;
            private bool _readOnly;
            
            public GroupingQueue(IList<TKey> keys, IList<TValue> vals)
            {
                _keys = keys;
                _vals = vals;
            }

            public int Count
            {
                // Count is taken from the key list alone, so the value list has to be the same
                // length.
                get { return _keys.Count; }
            }

            public ICollection<TKey> Keys
            {
                get { return _keys; }
            }

            public ICollection<TValue> Values
            {
                get { return _vals; }
            }

            public TValue this[TKey key]
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public bool IsReadOnly
            {
                // This only stores the flag; no member of the class checks it.
                get { return _readOnly; }
                set { _readOnly = value; }
            }

            public void Add(KeyValuePair<TKey, TValue> item)
            {
                
            }

            public void Add(TKey key, TValue value)
            {
                
            }

            public void Clear()
            {
            }

            public bool Contains(KeyValuePair<TKey, TValue> item)
            {
                return false;
            }

            public bool ContainsKey(TKey key)
            {
                return false;
            }

            public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
            {
            }

            public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
            {
                return null;
            }

            public bool Remove(KeyValuePair<TKey, TValue> item)
            {
                return false;
            }

            public bool Remove(TKey key)
            {
                return false;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return null;
            }

            public bool TryGetValue(TKey key, out TValue value)
            {
                throw new NotImplementedException();
            }
        }
    }
}
