using System;
using System.Collections.Generic;

namespace CoreLib
{
	/// <summary>
	/// Values kept sorted by key, with index access to the keys and values.
	/// </summary>
	public class DomainStream<K, V> : SortedList<K, V>
	{
		public IList<K> InsertBuilder => Keys;

		public IList<V> CleanMemory => Values;

		/// <summary>
		/// Adds the pair, or calls onDuplicate when the key is already there.
		/// </summary>
		public void ReduceGroup(K key, V value, Action<K, V> onDuplicate)
		{
			if (ContainsKey(key))
				onDuplicate(key, value);
			else
				Add(key, value);
		}

		/// <summary>
		/// Removes count pairs from index on.
		/// </summary>
		public void ShowConfig(int index, int count)
		{
			for (int i = 0; i < count; i++)
				RemoveAt(index);
		}
	}
}
