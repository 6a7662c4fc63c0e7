namespace LocalizationResources
{
    /// <summary>
    /// Labels of the graph renderings; short ones made up from their names.
    /// </summary>
    public static class Strings
    {
        public static string ScreenShotHeaderTargetLabel => "Target:";
        public static string ScreenShotHeaderIPLabel => "IP:";
        public static string ScreenShotHeaderSamplesTimed => "Samples:";
        public static string ScreenShotHeaderFromToTimes => "{0} - {1}";
        public static string ScreenShotHeaderLatencyLegend => "Latency over {0} ms";
        public static string EditionNameFree => "Free";
        public static string EditionNameStandard => "Standard";
        public static string EditionNamePro => "Pro";
        public static string ScreenShotFooterText => "Version {0}, {1} edition";
        public static string TimeGraphHopLabel => "Hop";
        public static string TimeGraphLatencyAxisLabel => "Latency (ms)";
        public static string TimeGraphLatencyAxisLabelShort => "ms";
        public static string TimeGraphPacketLossLabel => "Packet loss (%)";
        public static string TimeGraphPacketLossLabelShort => "%";
        public static string TraceGraphRoundTrip => "round trip samples";
    }
}
