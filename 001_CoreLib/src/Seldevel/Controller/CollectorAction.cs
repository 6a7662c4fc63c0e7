/*
 * Lifecycle actions carried in ICollectorStatusEventArgs, numbered 0 to 3.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public enum CollectorAction
    {
        Initialized = 0,
        Started = 1,
        Paused = 2,
        Closed = 3,
    }
}
