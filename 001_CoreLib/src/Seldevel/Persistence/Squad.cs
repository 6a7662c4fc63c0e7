namespace Seldevel.Persistence
{
    using System;
    using System.Collections.Generic;
    using Remoting;

    /// <summary>
    /// A named group of sessions, one row of the Squad table.
    /// </summary>
    [Contract(1)]
    public interface ISquad
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        Guid Guid { get; set; }

        [Member(3)]
        string Description { get; set; }

        [Member(4)]
        DateTime CreatedTimestamp { get; set; }
    }

    [ConstructClass(ConstructType.Property)]
    public class Squad : ISquad
    {
        public int DbID { get; set; }
        public Guid Guid { get; set; }
        public string Description { get; set; }
        public DateTime CreatedTimestamp { get; set; }
    }

    /// <summary>
    /// One row of the SquadSession table; TraceInterval is in milliseconds.
    /// </summary>
    [Contract(1)]
    public interface ISquadSession
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        int SquadDbID { get; set; }

        [Member(3)]
        string SessionID { get; set; }

        [Member(4)]
        string ConfigID { get; set; }

        [Member(5)]
        int TraceInterval { get; set; }

        [Member(6)]
        int RunningState { get; set; }
    }

    [ConstructClass(ConstructType.Property)]
    public class SquadSession : ISquadSession
    {
        public int DbID { get; set; }
        public int SquadDbID { get; set; }
        public string SessionID { get; set; }
        public string ConfigID { get; set; }
        public int TraceInterval { get; set; }
        public int RunningState { get; set; }
    }

    [Contract(1)]
    public interface ISquadSummary
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        Guid Guid { get; set; }

        [Member(3)]
        int SquadDbID { get; set; }

        [Member(4)]
        string Description { get; set; }

        [Member(5)]
        bool IsAllTargets { get; set; }

        [Member(6)]
        List<ISquadSummaryEntry> Entries { get; set; }
    }

    [ConstructClass(ConstructType.Property)]
    public class SquadSummary : ISquadSummary
    {
        public int DbID { get; set; }
        public Guid Guid { get; set; }
        public int SquadDbID { get; set; }
        public string Description { get; set; }
        public bool IsAllTargets { get; set; }
        public List<ISquadSummaryEntry> Entries { get; set; } = new List<ISquadSummaryEntry>();
    }

    [Contract(1)]
    public interface ISquadSummaryEntry
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        int SummaryDbID { get; set; }

        [Member(3)]
        int SquadDbID { get; set; }

        [Member(4)]
        string SessionID { get; set; }

        [Member(5)]
        int HostID { get; set; }
    }

    [ConstructClass(ConstructType.Property)]
    public class SquadSummaryEntry : ISquadSummaryEntry
    {
        public int DbID { get; set; }
        public int SummaryDbID { get; set; }
        public int SquadDbID { get; set; }
        public string SessionID { get; set; }
        public int HostID { get; set; }
    }
}
