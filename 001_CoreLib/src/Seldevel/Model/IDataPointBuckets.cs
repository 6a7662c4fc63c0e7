namespace Seldevel.Model
{
    using System.Collections.Generic;
    using Remoting;

    [Contract(1)]
    public interface IDataPointBucket
    {
        [Member(1)]
        long Period { get; set; }

        [Member(2)]
        bool IsStartTrace { get; set; }

        [Member(3)]
        int UnitNumber { get; set; }

        [Member(4)]
        float FirstLatency { get; set; }

        [Member(5)]
        float LatencyMinimum { get; set; }

        [Member(6)]
        float LatencyMaximum { get; set; }

        [Member(7)]
        float Jitter { get; set; }

        [Member(8)]
        float AverageLatency { get; set; }

        [Member(9)]
        short LatencyCount { get; set; }

        [Member(10)]
        bool HasNotParticipating { get; set; }

        [Member(11)]
        short LostPacketCount { get; set; }

        [Member(12)]
        int SampleSetIndexEnd { get; set; }

        [Member(13)]
        int SampleSetIndexStart { get; set; }

        bool FirstIsNotParticipating { get; }
    }

    [Contract(1)]
    public interface IDataPointBuckets
    {
        [Member(1)]
        List<IDataPointBucket> Points { get; set; }
    }
}
