/*
 * Status notice for one collector: the action taken, the new CollectorStatus and whether this was
 * its first start.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface ICollectorStatusEventArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        CollectorAction Action { get; set; }

        [Member(3)]
        CollectorStatus NewStatus { get; set; }

        [Member(4)]
        bool FirstTimeStarted { get; set; }
    }
}
