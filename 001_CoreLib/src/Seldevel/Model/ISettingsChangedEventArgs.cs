namespace Seldevel.Model
{
    using Remoting;

    [Contract(1)]
    public interface ISettingsChangedEventArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        string ConfigID { get; set; }
    }
}
