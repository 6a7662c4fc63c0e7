namespace Seldevel.Alerts
{
    /// <summary>
    /// Marks the alert history data given to e-mail templates.
    /// </summary>
    public interface IAlertHistoryData
    {
    }
}
