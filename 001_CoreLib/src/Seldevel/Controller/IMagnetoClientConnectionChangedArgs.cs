/*
 * Carries a connection state as a plain int under Member 1.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IMagnetoClientConnectionChangedArgs
    {
        [Member(1)]
        int State { get; set; }
    }
}
