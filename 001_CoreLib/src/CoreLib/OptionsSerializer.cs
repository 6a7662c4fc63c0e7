namespace CoreLib
{
    /// <summary>
    /// One route section of a trace file: its hop count, the samples [SampleStart, SampleEnd) it
    /// covers and, per hop, the index of the host record.
    /// </summary>
    public class OptionsSerializer
    {
        public int HopCount { get; set; }
        public int SampleStart { get; set; }
        public int SampleEnd { get; set; }
        public int[] HostIndexes { get; set; }
    }
}
