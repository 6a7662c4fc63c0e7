/*
 * Wraps one OpenSquadResultStatus value as its single numbered member.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IOpenSquadResult
    {
        [Member(1)]
        OpenSquadResultStatus Status { get; set; }
    }
}
