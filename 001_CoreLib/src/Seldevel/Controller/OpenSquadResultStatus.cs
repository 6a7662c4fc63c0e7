namespace Seldevel.Controller
{
    using Remoting;

    /// <summary>
    /// No member is named by the code yet.
    /// </summary>
    [Contract(1)]
    public enum OpenSquadResultStatus
    {
    }
}
