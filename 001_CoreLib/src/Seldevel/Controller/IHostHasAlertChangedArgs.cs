/*
 * A host ID with its alert flag, the same pair that ICollector.SetHostHasAlert takes.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IHostHasAlertChangedArgs
    {
        [Member(1)]
        int HostID { get; set; }

        [Member(2)]
        bool HasAlert { get; set; }
    }
}
