/*
 * Converts between TimeSpan values and short text such as "3.5 hours" or "90m". Display uses the
 * largest unit the span exceeds by more than two, rounds the value and adds a plural s. Parsing
 * reads a number and a unit letter, with seconds as the default.
 */
using System;
using System.Linq;

namespace Seldevel.Utils
{
    public static class TimeSpanParser
    {
        public static string SecondsToDisplay(double seconds)
        {
            return TimeSpanToDisplay(TimeSpan.FromSeconds(seconds));
        }

        public static string ToDisplayString(this TimeSpan ts)
        {
            return TimeSpanToDisplay(ts);
        }

        public static string TimeSpanToDisplay(TimeSpan ts)
        {
            return TimeSpanToDisplay(ts, false);
        }

        public static string TimeSpanToDisplay(TimeSpan ts, bool roundMinutes)
        {
            // A zero span shows as empty text rather than "0 seconds".
            if (ts == TimeSpan.Zero) return string.Empty;

            string durationLabel;
            double durationValue;

            // The thresholds are strict, so exactly 2 days falls through to hours and shows as "48
            // hours", while 2 days and 1 minute rounds to "2 days".
            if (ts > TimeSpan.FromDays(2))
            {
                durationValue = Math.Round(ts.TotalDays, 2);
                durationLabel = "day";
            }
            else if (ts > TimeSpan.FromHours(2))
            {
                durationValue = Math.Round(ts.TotalHours, 2);
                durationLabel = "hour";
            }
            else if (ts > TimeSpan.FromMinutes(2))
            {
                // roundMinutes removes decimals only for minutes and seconds; days and hours
                // always keep two places.
                durationValue = Math.Round(ts.TotalMinutes, roundMinutes ? 0 : 2);
                durationLabel = "minute";
            }
            else
            {
                durationValue = Math.Round(ts.TotalSeconds, roundMinutes ? 0 : 2);
                durationLabel = "second";
            }

            // Only a rounded value of exactly 1 takes the singular, so 0.5 and 1.25 both get an s.
            if (durationValue == 1)
                return durationValue + " " + durationLabel;

            return durationValue + " " + durationLabel + "s";
        }

        public static TimeSpan TimeSpanFromString(string value)
        {
            value = value.Trim();

            string[] vals = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (vals.Length == 0) // completely invalid
                return TimeSpan.Zero;

            string singleParam = vals[0];

            // A joined form such as "90m" is split at its first letter into "90" and "m", but only
            // when the text starts with a digit and ends with a letter.
            if (vals.Length == 1) // single param without a space probably
                if (char.IsDigit(singleParam.First()))
                    if (char.IsLetter(singleParam.Last()))
                    {
                        int index = singleParam.TakeWhile(c => !char.IsLetter(c)).Count();
                        vals = new string[2] { singleParam.Substring(0, index), singleParam.Substring(index, singleParam.Length - index) };
                    }

            // Only the first letter of the unit counts, lower-cased, so "min", "M" and "month" all
            // mean minutes.
            char label = vals.Length > 1 ? vals[1].ToLower()[0] : 's'; // default to seconds

            float parsed;

            // A number that cannot be parsed becomes 0, and float.TryParse reads the decimal
            // separator of the current culture.
            if (!float.TryParse(vals[0], out parsed))
                parsed = 0;

            switch (label)
            {
                case 's':
                    return TimeSpan.FromSeconds(parsed);
                case 'm':
                    return TimeSpan.FromMinutes(parsed);
                case 'h':
                    return TimeSpan.FromHours(parsed);
                case 'd':
                    return TimeSpan.FromDays(parsed);
            }

            // Any other unit letter falls back to seconds.
            return TimeSpan.FromSeconds(parsed);
        }
    }
}
