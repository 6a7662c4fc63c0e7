/*
 * Carries a collector's identity as eight numbered members: the collector, session, configuration
 * and sentinel IDs, the target host ID, the original target, the first start time and the hub
 * sentinel ID. Unlike ICollector, every member here has a setter.
 */
namespace Seldevel.Controller
{
    using System;
    using Seldevel.Common;
    using Remoting;
    using Seldevel.Persistence;
    using Seldevel.Model;

    // Used for sending a collector across interfaces that can't know about the actual collector class.
    [Contract(1)]
    public interface IRemoteCollector
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int TargetHostID { get; set; }

        [Member(3)]
        string SessionID { get; set; }

        [Member(4)]
        string ConfigurationID { get; set; }

        [Member(5)]
        string OriginalTarget { get; set; }

        [Member(6)]
        System.DateTime FirstStartedAt { get; set; }

        [Member(7)]
        string SentinelID { get; set; }
        
        [Member(8)]
        long HubSentinelID { get; set; }
    }
}
