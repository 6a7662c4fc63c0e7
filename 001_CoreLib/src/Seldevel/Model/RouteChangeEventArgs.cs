using Remoting;

namespace Seldevel.Model
{
    /// <summary>
    /// Occurs when someone adds something to a group's trace route, or changes the order of hosts in a group's trace route.
    /// CollectionID
    ///     ID of the group/route Collection
    /// HostIDs
    ///     IDs of hosts in the collection, in the same order as they're to be displayed to the user
    /// </summary>
    [ConstructClass(ConstructType.Passive)]
    public class RouteChangeEventArgs : IRouteChangeEventArgs
    {
        /// <summary>
        /// Hosts in HostIDs are listed in display order, so index order matters to receivers.
        /// </summary>
        public RouteChangeEventArgs() { }
        public string CollectionID { get; set; }
        public int[] HostIDs { get; set; }
    }
}
