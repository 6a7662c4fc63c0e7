/*
 * Carries one Connected flag as its only numbered member.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IMagnetoConnectionChangedArgs
    {
        [Member(1)]
        bool Connected { get; set; }
    }
}
