/*
 * A read-only period with start and end DateTime values, all three exposed as numbered members.
 */
namespace Seldevel.Common
{
    using Remoting;
    using System;

    [Contract(1)]
    public interface ITemporalRange
    {
        [Member(1)]
        TimeSpan Period { get; }

        [Member(2)]
        DateTime StartDatime { get; }

        [Member(3)]
        DateTime EndDatime { get; }
    }
}
