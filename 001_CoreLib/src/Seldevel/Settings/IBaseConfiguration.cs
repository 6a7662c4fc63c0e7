namespace Seldevel.Settings
{
    using Remoting;

    [Contract(1)]
    public interface IBaseConfiguration
    {
        [Member(1)]
        string Name { get; set; }

        [Member(2)]
        string ID { get; set; }

        [Member(3)]
        ISharedSettings Shared { get; set; }
    }

    [Contract(1)]
    public interface ISharedSettings
    {
        [Member(1)]
        string Description { get; set; }

        [Member(2)]
        int LatencyLevelWarn { get; set; }

        [Member(3)]
        int LatencyLevelCritical { get; set; }
    }

    [Contract(1)]
    public interface IMetaStuff
    {
        [Member(1)]
        string Traits { get; set; }

        [Member(2)]
        string Reference { get; set; }

        [Member(3)]
        string Settings { get; set; }

        [Member(4)]
        string Template { get; set; }
    }
}
