/*
 * Holds an aggregation setting made of a bucket size and a start and end time. The HideDevice
 * property reads true when BucketSize matches the value FileAttribute.HideDevice fills in,
 * compared by DockingPaneSerializer.HideDevice. Setting the property resets all three values, and
 * JoinBookmark copies them from another queue.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Utils;

namespace CoreLib
{
    public class MenuItemQueue
    {
        public TimeSpan BucketSize { get; set; }
        public DateTime AggregationStart { get; set; }
        public DateTime AggregationEnd { get; set; }

        public MenuItemQueue() { }

        /// <summary>
        /// Stand-in for the settings of one session: the aggregate tables and their queries are
        /// hidden (IconManager), so the settings start unset.
        /// </summary>
        public MenuItemQueue(Microsoft.Data.Sqlite.SqliteConnection conn, int sessionDbID)
        {
            // The connection and session id are not read; this only resets the three values.
            HideDevice = true;
        }

        public bool HideDevice
        {
            get
            {
                TimeSpan emptySize = default(TimeSpan);
                FileAttribute.HideDevice(ref emptySize);
                return DockingPaneSerializer.HideDevice(BucketSize, emptySize);
            }
            // The assigned value is ignored: writing true or false both reset BucketSize,
            // AggregationStart and AggregationEnd.
            set
            {
                TimeSpan emptySize = default(TimeSpan);
                FileAttribute.HideDevice(ref emptySize);
                BucketSize = emptySize;
                DateTime emptyTime = default(DateTime);
                StoreTable.HideDevice(ref emptyTime);
                AggregationStart = emptyTime;
                StoreTable.HideDevice(ref emptyTime);
                AggregationEnd = emptyTime;
            }
        }

        /// <summary>
        /// A null queue throws NullReferenceException before any value is copied.
        /// </summary>
        public void JoinBookmark(MenuItemQueue queue)
        {
            BucketSize = queue.BucketSize;
            AggregationStart = queue.AggregationStart;
            AggregationEnd = queue.AggregationEnd;
        }
    }
}
