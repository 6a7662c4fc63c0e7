/*
 * Client-side sentinel record holding a name, a numeric ID, a unique string ID, an online flag and
 * a security key, as five numbered members.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IClientSentinelInfo
    {
        [Member(1)]
        string Name { get; set; }

        [Member(2)]
        long ID { get; set; }

        [Member(3)]
        string UniqueID { get; set; }

        [Member(4)]
        bool IsOnline { get; set; }

        [Member(5)]
        string SecurityKey { get; set; }
    }
}
