namespace Seldevel.Controller
{
    public static class ErrorMessages
    {
        /// <summary>
        /// Shown in place of a sentinel name for a session that no sentinel serves.
        /// </summary>
        public const string NotParticipating = "Not participating";
    }

    /// <summary>
    /// Values of the SessionState column of the Sessions table.
    /// </summary>
    public enum StateFlag
    {
        /// <summary>
        /// The same value as PackageDesigner's StoppedSessionState.
        /// </summary>
        Completed = 1
    }
}
