/*
 * A start and end DateTime pair, serialized as Member 1 and Member 2.
 */
namespace Seldevel.Common
{
    using Remoting;
    using System;

    [Contract(1)]
    public interface IDateTimeRange
    {
        [Member(1)]
        DateTime Start { get; set; }

        [Member(2)]
        DateTime End { get; set; }
    }
}
