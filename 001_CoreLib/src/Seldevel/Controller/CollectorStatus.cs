/*
 * The status type that ICollector returns; Uninitialized is 0 and so is the default.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public enum CollectorStatus
    {
        Uninitialized = 0,
        Closed =  1,
        Running = 2,
        Paused  = 3,
        AdminPaused = 4
    }
}
