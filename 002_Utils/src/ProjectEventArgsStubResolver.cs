using System;
using System.Globalization;

namespace Utils
{
    /// <summary>
    /// Date helpers. Dates are stored in the database as DateTime.Ticks and read back as UTC.
    /// </summary>
    public static class ProjectEventArgsStubResolver
    {
        public static long LoadPackage(DateTime value)
        {
            return value.Ticks;
        }

        public static DateTime ExtractEditor(long ticks)
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Rounds up to the next multiple of the step (in ticks); a time already on a boundary is
        /// kept. The Kind is kept. A step of zero or less (DiskContext passes a difference of two
        /// intervals) leaves the time as it is.
        /// </summary>
        public static DateTime JoinBookmark(DateTime value, long step)
        {
            if (step <= 0) return value;
            long rest = value.Ticks % step;
            return rest == 0 ? value : new DateTime(value.Ticks - rest + step, value.Kind);
        }

        public static DateTime JoinBookmark(DateTime value, TimeSpan step)
        {
            return JoinBookmark(value, step.Ticks);
        }

        public static string QuoteNode(DateTime value)
        {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string OrderXmlFile(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string OrderStub(DateTime value)
        {
            return value.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
