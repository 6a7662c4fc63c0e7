namespace CoreLib
{
    using System.Runtime.CompilerServices;
    using Seldevel.Persistence;

    internal sealed class GroupStack
    {
        /// <summary>
        /// Resets the referenced awaiter of a SessionPersistenceMode task to default, so it no
        /// longer refers to any task.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<SessionPersistenceMode> target)
        {
            target = default(TaskAwaiter<SessionPersistenceMode>);
        }
    }
}
