/*
 * Message text plus a Disable flag, carried as two numbered members.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IMaghubBetaMessageReceivedArgs
    {
        [Member(1)]
        string Message { get; set; }

        [Member(2)]
        bool Disable { get; set; } 
    }
}
