/*
 * Carries one numbered flag, Started, in a versioned contract.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IAggregationProcessState
    {
        [Member(1)]
        bool Started { get; set; }
    }
}
