using Seldevel.Controller.Entities;

namespace CoreLib
{
    /// <summary>
    /// A controller that collectors register with (the engine's awe/awf). Only the members the
    /// engine calls are declared; nothing in the tree makes one, so those fields stay null.
    /// </summary>
    public abstract class BookmarkDictionary
    {
        public abstract void UnregisterServer(SentinelCollectorStartState state, int id);

        public abstract void UnregisterServer(DirectorySet collector, ActionTable targetHost, int id);
    }
}
