namespace Seldevel.Controller.Entities
{
    /// <summary>
    /// Stands for a collector that a sentinel is asked to start before the collector exists.
    /// </summary>
    public class SentinelCollectorStartState
    {
    }
}
