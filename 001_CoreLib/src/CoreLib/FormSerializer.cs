using System;
using System.IO;

namespace CoreLib
{
    /// <summary>
    /// Value encodings of the trace file: strings (null written as empty), times as OLE
    /// Automation dates of the UTC time, and latencies as 16-bit whole milliseconds, where the
    /// five DialogHelper marker values take the codes -1 to -5.
    /// </summary>
    internal static class FormSerializer
    {
        internal static class IconSet
        {
            /// <summary>Code of an unresponsive sample (the marker DialogHelper.aqm).</summary>
            internal const short queryHeader = -1;
        }

        internal static void UnregisterServer(BinaryWriter writer, string text)
        {
            writer.Write(text ?? string.Empty);
        }

        internal static string EnableEditor(BinaryReader reader)
        {
            return reader.ReadString();
        }

        internal static double JoinBookmark(DateTime time)
        {
            return time.ToOADate();
        }

        /// <summary>
        /// The stored times are UTC already, so the saving machine's offset is not applied.
        /// </summary>
        internal static DateTime HideDevice(double time, int timeOffset)
        {
            return DateTime.SpecifyKind(DateTime.FromOADate(time), DateTimeKind.Utc);
        }

        internal static short LoadPackage(float latency)
        {
            float marker = latency - DialogHelper.aqm;
            if (marker >= 0 && marker <= 4 && marker == (int)marker)
                return (short)(IconSet.queryHeader - (int)marker);
            if (!(latency >= 0))
                return IconSet.queryHeader;
            return (short)Math.Min(Math.Round(latency), short.MaxValue);
        }

        internal static float ExtractEditor(short latency)
        {
            if (latency >= 0)
                return latency;
            return latency >= -5 ? DialogHelper.aqm + (IconSet.queryHeader - latency) : DialogHelper.aqm;
        }
    }
}
