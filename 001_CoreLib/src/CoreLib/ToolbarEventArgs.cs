/*
 * Orders StreamList items by the string formed from collector ID followed by host ID, compared
 * with culture-sensitive string.CompareTo.
 */
using System;
using System.Collections.Generic;

namespace CoreLib
{
    public class ToolbarEventArgs : IComparer<StreamList>
    {
        public ToolbarEventArgs()
        {

        }

        public int Compare(StreamList x, StreamList y)
        {
            string mListKey = x.Collector.CollectorID + x.Host.HostID;
            string mOtherKey = y.Collector.CollectorID + y.Host.HostID;
            return mListKey.CompareTo(mOtherKey);
        }
    }
}
