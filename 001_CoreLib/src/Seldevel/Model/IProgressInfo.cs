namespace Seldevel.Model
{
    using CoreLib;
    using Remoting;

    [Contract(1)]
    public interface IProgressInfo
    {
        [Member(1)]
        string ContractID { get; set; }

        string LoaderID { get; }

        event ViewProvider ProgressChanged;

        void Cancel();
    }

    [Contract(1)]
    public interface IProgressChangedEventArgs
    {
        [Member(1)]
        float ProgressPercent { get; set; }

        [Member(2)]
        string StatusMessage { get; set; }
    }
}
