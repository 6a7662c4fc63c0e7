namespace Seldevel.Controller
{
    /// <summary>
    /// Schedule repeat of CollectorSettings; no member is named by the code yet.
    /// </summary>
    public enum RepeatAt
    {
    }
}
