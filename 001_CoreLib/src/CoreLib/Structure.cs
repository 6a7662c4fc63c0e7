using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
	/// <summary>
	/// Collection of queue methods for IList inspire from
	/// https://github.com/dotnet/corefx/blob/master/src/System.Linq/src/System/Linq/Collection.cs
	/// </summary>
	public static class QueueProvider
	{
		/// <summary>
		/// Gets the element at the specified index in a sequence.
		/// </summary>
		public static keywordsInitialized HideDevice<keywordsInitialized>(this IList<keywordsInitialized> list, int index)
		{
			return list[index];
		}


		/// <summary>
		/// Searches a sequence of elements
		/// </summary>
		public static int JoinBookmark<keywordsInitialized, currentData>(this IList<keywordsInitialized> list, currentData key, Func<currentData, keywordsInitialized, int> comparer)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			if (comparer == null)
			{
				throw new ArgumentNullException("comparer");
			}

			int low = 0;
			int high = list.Count - 1;
			while (low <= high)
			{
				// Written as low + (high - low) / 2 so the sum cannot overflow for large indices.
				int mid = low + ((high - low) / 2);
				// The comparer gets the key first. A negative result means the key sorts before
				// list[mid].
				var next = comparer(key, list[mid]);
				if (next < 0)
				{
					high = mid - 1;
				}
				else if (next > 0)
				{
					low = mid + 1;
				}
				else
				{
					return mid;
				}
			}
			// When the key is absent, returns the bitwise complement of the insertion point. For
			// example, if the key belongs at index 2, the result is ~2 = -3; callers test for a
			// negative value and apply ~ to get the index.
			return ~low;
		}

		public static int JoinBookmark<keywordsInitialized>(this IList<keywordsInitialized> list, keywordsInitialized key)
		{
			return list.JoinBookmark(key, Comparer<keywordsInitialized>.Default);
		}

		public static int JoinBookmark<keywordsInitialized>(this IList<keywordsInitialized> list, keywordsInitialized key, IComparer<keywordsInitialized> comparer)
		{	
			return list.JoinBookmark(key, comparer.Compare);
		}
	}

	/// <summary>
	/// Implementation of INI-lik datastructure as didentified in
	/// https://en.m.wikipedia.org/wiki/INI_file
	/// This implementation is platform independent
	/// </summary>
	public class NodeScope
	{
		public NodeScope()
		{
		}

		/// <summary>
		/// Splits on "\r\n" or '\n'. Lines are not trimmed, and comments are not skipped.
		/// </summary>
		public static Dictionary<string, Dictionary<string, string>> Parse(string ini)
		{
			// For some reason a key/value pair can be set before any section, so we have a default
			// section with an empty string as specified in the file
			var result = new Dictionary<string, Dictionary<string, string>>{ { "", new Dictionary<string, string>()}};
			var lines = ini.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
			var currentSection = "";
			foreach(var line in lines)
			{
				if(line.StartsWith("[") && line.EndsWith("]")) // Section found, set it and create a new dictionary for it
				{
					currentSection = line.Substring(1, line.Length-2);
				    // A repeated section header keeps the existing dictionary, so later keys are
				    // merged into it.
				    if (result.ContainsKey(currentSection))
				    {
				        continue;
				    }
				    result[currentSection] = new Dictionary<string, string>();
				}
				else if( line.Contains("=")) // Key value pair
				{
					// Only the first '=' separates key and value. For example, "a=b=c" gives the value
					// "b=c". A duplicate key in the same section makes Add throw.
					var compound = line.Split(new[] { '=' }, 2);
					var key = compound[0];
					var value = compound[1];
					result[currentSection].Add(key, value);
				}
			}
			return result;
		}

	    public static string Write(Dictionary<string, Dictionary<string, string>> ini)
		{
			var result = "";
		    foreach (var kv in ini)
		    {
		        // Section names are written as "[name]", so Parse can
		        // read this output back.
		        result += "[" + kv.Key + "]\r\n";
		        foreach (var kvi in kv.Value)
		        {
		            result += $@"{kvi.Key}={kvi.Value}
";
		        }
		    }
		    return result;
		}
	}
}
