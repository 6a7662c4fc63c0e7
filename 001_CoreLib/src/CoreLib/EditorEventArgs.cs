/*
 * Builds the labels for a horizontal time axis: from the view's period and right-edge time it
 * picks a rounded tick interval, walks the tick times across the visible width, and positions a
 * measured text label at each one. JoinBookmark, EnableEditor and UnregisterServer split a time
 * into a first part, separator and last part. CreateLabel measures those parts with a
 * caller-supplied function. ExtractEditor is the entry point; it fetches labels through the label
 * cache and hides any that would crowd or overlap. It returns the labels that stay visible, in
 * left-to-right order.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CoreLib
{
    public class EditorEventArgs
    {
        /// <summary>
        /// Cache keyed by tick time and the show-date flag; ExtractEditor mutates the cached
        /// Network objects (X, IsShowing) on every call, so returned labels are shared between
        /// calls.
        /// </summary>
        private DirectoryStream labelCache;

        /// <summary>
        /// Supplies ViewPeriod and ViewRightTime; the view spans from ViewRightTime minus
        /// ViewPeriod up to ViewRightTime.
        /// </summary>
        private ClientSet view;
        /// <summary>
        /// Filled lazily by TimeSeperator on first use and then kept for the process lifetime,
        /// shared by all instances.
        /// </summary>
        private static string timeSeparator;
        /// <summary>
        /// Extra pixels added to each label's measured width, so adjacent labels keep a gap.
        /// </summary>
        private const float LabelPadding = 8f;

        public EditorEventArgs(ClientSet view, DirectoryStream labelCache)
        {
            this.view = view;
            this.labelCache = labelCache;
        }

        /// <summary>
        /// Scales ticks-per-pixel by 40 to get the span of roughly 40 pixels, then snaps up to the
        /// next value in a fixed ladder. For example, 1 second per pixel gives 40 s, which is at
        /// most 1 minute, so one-minute ticks are returned.
        /// </summary>
        private TimeSpan GetTickInterval(double ticksPerUnit)
        {
            var interval = TimeSpan.FromTicks((long) (ticksPerUnit * 40));
            if (interval.TotalSeconds <= 5)
                return TimeSpan.FromSeconds(5);
            if (interval.TotalSeconds <= 10)
                return TimeSpan.FromSeconds(10);
            if (interval.TotalSeconds <= 15)
                return TimeSpan.FromSeconds(15);
            if (interval.TotalMinutes <= 1)
                return TimeSpan.FromMinutes(1);
            if (interval.TotalMinutes <= 2)
                return TimeSpan.FromMinutes(2);
            if (interval.TotalMinutes <= 5)
                return TimeSpan.FromMinutes(5);
            if (interval.TotalMinutes <= 10)
                return TimeSpan.FromMinutes(10);
            if (interval.TotalMinutes <= 15)
                return TimeSpan.FromMinutes(15);
            if (interval.TotalMinutes <= 30)
                return TimeSpan.FromMinutes(30);
            if (interval.TotalMinutes <= 60)
                return TimeSpan.FromMinutes(60);
            if (interval.TotalHours <= 2)
                return TimeSpan.FromHours(2);
            if (interval.TotalHours <= 3)
                return TimeSpan.FromHours(3);
            if (interval.TotalHours <= 4)
                return TimeSpan.FromHours(4);
            if (interval.TotalHours <= 6)
                return TimeSpan.FromHours(6);
            if (interval.TotalHours <= 12)
                return TimeSpan.FromHours(12);
            if (interval.TotalHours <= 24)
                return TimeSpan.FromHours(24);
            if (interval.TotalHours <= 36)
                return TimeSpan.FromHours(36);
            // Beyond 36 hours the interval is just rounded up to whole hours, e.g. 50.2 hours
            // becomes 51.
            return TimeSpan.FromHours(Math.Ceiling(interval.TotalHours));
        }

        /// <summary>
        /// Computed once from the current UI culture by formatting the current time and testing the
        /// result, then cached in timeSeparator.
        /// </summary>
        private static string TimeSeperator
        {
            get
            {
                if (timeSeparator == null)
                {
                    var now = DateTime.Now;
                    timeSeparator = now.ToString(StreamEventArgs.HideDevice(3370), CultureInfo.CurrentUICulture).Contains(StreamEventArgs.HideDevice(3373)) ? StreamEventArgs.HideDevice(3373) : StreamEventArgs.HideDevice(717);
                }
                return timeSeparator;
            }
        }

        /// <summary>
        /// Uses the culture's long or short time pattern, rewritten by the replacements below. It
        /// formats and lowercases the time, then splits it at the first time separator into First
        /// and Last.
        /// </summary>
        public static DirectoryResolver JoinBookmark(DateTime time, bool longTime)
        {
            string format;
            var instance = CultureInfo.CurrentCulture;
            if (longTime)
                format = instance.DateTimeFormat.LongTimePattern;
            else
                format = instance.DateTimeFormat.ShortTimePattern;
            
            format = format.Replace(StreamEventArgs.HideDevice(3376), StreamEventArgs.HideDevice(3381)).Replace(StreamEventArgs.HideDevice(3384), StreamEventArgs.HideDevice(3389)).Replace(StreamEventArgs.HideDevice(3392), StreamEventArgs.HideDevice(3370)).Replace(StreamEventArgs.HideDevice(1708), "");

            var text = time.ToString(format, instance).ToLowerInvariant();
            // The limit of 2 keeps everything after the first separator in Last, so a time with
            // seconds keeps them in Last.
            var array = text.Split(new[] { TimeSeperator }, 2, StringSplitOptions.None);
            // When the formatted time contains no separator, the whole text goes in First and both
            // other parts are empty, so measuring and joining still work.
            if (array.Length == 1)
                return new DirectoryResolver
                {
                    First = text,
                    Last = string.Empty,
                    Separator = string.Empty
                };

            return new DirectoryResolver
            {
                First = array[0],
                Last = array[1],
                Separator = TimeSeperator
            };
        }

        public static string EnableEditor(DateTime time)
        {
            var instance = CultureInfo.CurrentCulture;
            return time.ToString(instance.DateTimeFormat.ShortDatePattern, instance);
        }

        /// <summary>
        /// With showDate, the date becomes First and the whole time goes into Last. Without it, the
        /// time's own First and Last are kept around a fixed separator string.
        /// </summary>
        public static DirectoryResolver UnregisterServer(DateTime time, bool showDate, bool longTime)
        {
            var dateTimeParts = JoinBookmark(time, longTime);
            var result = new DirectoryResolver();
            if (showDate)
            {
                result.First = EnableEditor(time);
                result.Separator = StreamEventArgs.HideDevice(1708);
                result.Last = IconOptions.HideDevice(dateTimeParts.First, StreamEventArgs.HideDevice(3373), dateTimeParts.Last);
                return result;
            }
           
            result.First = dateTimeParts.First;
            result.Separator = StreamEventArgs.HideDevice(3373);
            result.Last = dateTimeParts.Last;
            return result;
            
        }

        /// <summary>
        /// MarkOffset puts the tick mark at the middle of the separator. For example, widths First
        /// 20, separator 4, Last 16 give MarkOffset 22 and Width 20+4+16+8 = 48.
        /// </summary>
        private Network CreateLabel(DateTime time, bool longTime, bool showDate, Func<string, double> measureText)
        {
            var line = new Network
            {
                HasDate = showDate
            };
            var dateTimeParts = UnregisterServer(time, showDate, longTime);
            var val = measureText(dateTimeParts.First);
            var val2 = measureText(dateTimeParts.Last);
            var val3 = measureText(dateTimeParts.Separator);
            line.Label = dateTimeParts.ToString();
            line.MarkOffset = val + val3 / 2.0;
            line.Width = val + val3 + val2 + LabelPadding;
            return line;
        }

        /// <summary>
        /// Returns an empty result early for a zero width or when the checks on the view's period
        /// and right time match; the same guard is repeated for computed tick times.
        /// </summary>
        public Network[] ExtractEditor(Func<string, double> measureText, int width)
        {
            if (MemoryStack.HideDevice(view.ViewPeriod, TimeSpan.Zero) || PluginConverter.HideDevice(view.ViewRightTime, DateTime.MaxValue) ||
                PluginConverter.HideDevice(view.ViewRightTime, DateTime.MinValue) || width == 0)
                return FileInfo.HideDevice(0);
            // Ticks per pixel; the division is done on longs before the conversion to double.
            double num = view.ViewPeriod.Ticks / width;
            var span = GetTickInterval(num);
            // Pixel spacing between adjacent ticks; it can be 0, and the thinning step below
            // handles that.
            var num2 = (int) (span.Ticks / num);
            // Number of whole intervals in the view plus 6 spare slots, so that ticks just outside
            // both edges fit in the array.
            var num3 = view.ViewPeriod.Ticks / span.Ticks + 3L;
            num3 += 3L;
            var array = FileInfo.HideDevice(checked((int)num3));
            var localStart = view.ViewRightTime.ToLocalTime();
            // Rounds the view's left edge down to a multiple of the interval and adds one
            // interval, which gives the first aligned tick after the left edge.
            var position = new DateTime(
                (localStart.Ticks - view.ViewPeriod.Ticks) / span.Ticks * span.Ticks + span.Ticks);
            if (PluginConverter.HideDevice(position, DateTime.MinValue) || PluginConverter.HideDevice(position, DateTime.MaxValue))
                return FileInfo.HideDevice(0);
            // Sub-minute intervals need the long time pattern; coarser ones use the short pattern.
            var longTime = span.TotalMinutes < 1.0;
            var num4 = double.MinValue;
            var num5 = 0;
            // Starts two intervals before the first aligned tick, so labels partly cut off at the
            // left edge are still produced.
            for (var i = -2; i < num3 - 2L; i++)
            {
                var time = position.AddTicks(i * span.Ticks);
                if (PluginConverter.HideDevice(time, DateTime.MaxValue) || PluginConverter.HideDevice(time, DateTime.MinValue))
                    return FileInfo.HideDevice(0);
                // Pixel position of the tick: ViewRightTime maps to width and earlier times fall
                // to the left of it.
                var num6 = (float) (time.Subtract(localStart).Ticks / num) + width;
                var showDate = DockingPaneTable.HideDevice(time.AddDays(1.0), DateTime.Now);
                // The factory runs only when the cache has no label for this time and date flag.
                var line = labelCache.HideDevice(time, showDate, new Func<Network>(() => CreateLabel(time, longTime, showDate, measureText)));
                line.IsShowing = true;
                line.X = num6 - line.MarkOffset;
                // When a label is wider than the tick spacing, only every k-th tick by absolute
                // index is kept, with k = (int)(Width / spacing + 1). For example, width 48 and
                // spacing 20 give k = 3. Because the index comes from absolute time, the same
                // ticks stay chosen while the view scrolls.
                if (line.Width > num2)
                    if (num2 == 0)
                        line.IsShowing = false;
                    else if ((long) Math.Round((double) (time.Ticks / span.Ticks)) % (int) (line.Width / num2 + 1.0) != 0L)
                        line.IsShowing = false;
                // num4 holds the right edge of the last shown label, so any label starting at or
                // before it is dropped.
                if (line.X <= num4)
                    line.IsShowing = false;
                if (line.IsShowing)
                {
                    num4 = line.X + line.Width;
                    array[num5] = line;
                    num5++;
                }
            }

            // Trims the unused slots so the caller receives only the shown labels.
            Array.Resize(ref array, num5);
            return array;
        }

        /// <summary>
        /// Holds the three parts of a label; ToString joins them in First, Separator, Last order
        /// via IconOptions.HideDevice.
        /// </summary>
        public class DirectoryResolver
        {
            private string first;
            private string last;
            private string separator;
            public DirectoryResolver()
            {
            }

            public string First
            {
                get
                {
                    return first;
                }
                set
                {
                    first = value;
                }
            }
            
            public string Last
            {
                get
                {
                    return last;
                }
                set
                {
                    last = value;
                }
            }
            
            public string Separator
            {
                get
                {
                    return separator;
                }
                set
                {
                    separator = value;
                }
            }

            public override string ToString()
            {
                return IconOptions.HideDevice(First, Separator, Last);
            }

            /// <summary>
            /// A null resolver throws NullReferenceException, because ToString is called on it
            /// directly.
            /// </summary>
            public static string HideDevice(DirectoryResolver resolver)
            {
                return resolver.ToString();
            }
        }
    }
}
