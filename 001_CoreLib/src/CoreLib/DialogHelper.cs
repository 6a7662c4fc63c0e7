/*
 * Encodes a few special states as reserved negative floats and formats time values for display,
 * returning looked-up text for those states. The sentinels run from -4194304 to -4194300. A float
 * holds them exactly because they need only 23 significant bits. All of them are negative, so a
 * check for one exact sentinel must run before the generic negative check. HideProcess and
 * CopyPage both keep that order before formatting, and the TimeSpan overload passes HideProcess
 * whole milliseconds.
 */
namespace CoreLib
{
    using System;
    using System.Globalization;

    public static class DialogHelper
    {
        public const int keywordsInitialized = -(1 << 22);
        public static readonly float aqm = keywordsInitialized;
        public static readonly float currentData = keywordsInitialized + 1;
        public static readonly float logID = keywordsInitialized + 2;
        public static readonly float queryHeader = keywordsInitialized + 3;
        public static readonly float handlerHandle = keywordsInitialized + 4;
        /// <summary>
        /// NaN never equals itself, so two NaNs are treated as equal explicitly and a single NaN
        /// never matches. Otherwise values closer than FUDGE count as equal, e.g. 1.0 and 1.05 with
        /// FUDGE 0.1.
        /// </summary>
        public static bool HideDevice(float XXX, float YYY, float FUDGE)
        {
            if (float.IsNaN(XXX) && float.IsNaN(YYY)) return true;
            if (float.IsNaN(XXX) || float.IsNaN(YYY)) return false;
            if (XXX == YYY) return true;
            return Math.Abs(XXX - YYY) < FUDGE;
        }

        public static bool JoinBookmark(float f)
        {
            return f == aqm;
        }

        public static bool EnableEditor(float f)
        {
            if (JoinBookmark(f))
                return true;
            else
                return OrderXmlFile(f);
        }

        public static bool UnregisterServer(float f)
        {
            return f == handlerHandle;
        }

        public static bool LoadPackage(float f)
        {
            return f < 0f;
        }

        public static bool ExtractEditor(float f)
        {
            return f == logID;
        }

        public static bool OrderXmlFile(float f)
        {
            return f == currentData;
        }

        public static string HideProcess(float f, int decimals = 2, string suffix = " ms", IFormatProvider locale = null)
        {
            if (locale == null)
                locale = CultureInfo.CurrentUICulture;

            if (JoinBookmark(f))
                return StreamEventArgs.HideDevice(5220);
            if (LoadPackage(f))
                return StreamEventArgs.HideDevice(56045);

            if (OrderXmlFile(f) || float.IsNaN(f))
                return StreamEventArgs.HideDevice(56052);
            else if (f < 0f)
                return StreamEventArgs.HideDevice(56052);

            // The decimal count is spliced between two looked-up fragments, so the composite
            // format string is built at run time before f is formatted under locale and suffix is
            // appended.
            return string.Format(locale, StreamEventArgs.HideDevice(56055) + decimals + StreamEventArgs.HideDevice(3525)
        , f) + suffix;
        }

        public static string CopyPage(float f)
        {
            if (JoinBookmark(f))
                return string.Empty;
            else if (LoadPackage(f))
                return StreamEventArgs.HideDevice(56045);
            else if (OrderXmlFile(f) || float.IsNaN(f))
                return StreamEventArgs.HideDevice(56052);
            else if (f < 0f)
                return StreamEventArgs.HideDevice(56052);

            // Math.Round uses banker's rounding by default, so 2.5 yields 2 and 3.5 yields 4.
            return string.Format(StreamEventArgs.HideDevice(56064), Math.Round(f));
        }

        public static string HideProcess(TimeSpan ts)
        {
            // Integer division truncates to whole milliseconds: 15,000 ticks give 1 ms.
            return HideProcess(ts.Ticks / TimeSpan.TicksPerMillisecond,
                locale: LineQueue.keywordsInitialized,
                suffix: StreamEventArgs.HideDevice(1744));
        }
    }
}
