namespace CoreLib
{
    using System;

    /// <summary>
    /// Called by the rate limiter when a trace may go on.
    /// </summary>
    public delegate void ActivatorStack(TimeSpan minInterval, bool isStartTrace, DateTime threshold);
}
