namespace Seldevel.Model
{
    using Remoting;

    [Contract(1)]
    public interface IRouteChangeEventArgs
    {
        [Member(1)]
        string CollectionID { get; set; }

        [Member(2)]
        int[] HostIDs { get; set; }
    }
}
