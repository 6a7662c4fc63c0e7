namespace CoreLib
{
    /// <summary>
    /// The argument a scripted statistic's function is called with (AssistantProvider.EnableEditor).
    /// The script reads the stats it needs from the globals set before the call, so the argument
    /// carries nothing.
    /// </summary>
    public class BuilderService
    {
    }
}
