/*
 * Adds the alert's host to a summary, or removes it from one, finding the summary by its unique
 * ID. DoAddOrRemove checks the SummaryID setting, looks up the summary through PingServer, and
 * calls AddHost or RemoveHost with the collector ID and host ID. Setup problems surface as
 * ModifySummaryException.
 */
using System;
using System.Linq;
using Seldevel;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Settings;

namespace Seldevel.Alerts.Actions
{
    /// <summary>
    /// Marks expected setup errors, such as a missing or unknown summary ID, so that PerformAction
    /// can report them as a result description instead of a context exception.
    /// </summary>
    public class ModifySummaryException : Exception
    {
        public ModifySummaryException()
        {
        }

        public ModifySummaryException(string message)
            : base(message)
        {
        }

        public ModifySummaryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ModifySummary : AlertAction
    {
        public ModifySummary()
        {
        }

        public override string TypeID => "ModifySummary";

        public override string TypeName => "Modify Summary";

        [Setting("true")]
        public bool AddToSummary { get; set; }
        [Setting]
        public string SummaryID { get; set; }

        public override void PerformAction(CoreLib.DockingPaneDesigner state, bool didChange, Seldevel.Model.ITraceEventArgs traceEventArgs)
        {
            string prefix = AddToSummary ? "Attempting to add host to summary" : "Attempting to remove host from summary";
            // Set before the call, so it remains the result unless a ModifySummaryException
            // replaces it.
            LastPerformResultDescription = prefix + string.Format(" \"{0}\".", SummaryID);

            try
            {
                DoAddOrRemove(Collector.CollectorID, Host.HostID);
            }
            catch (ModifySummaryException e)
            {
                LastPerformResultDescription = e.Message;
            }
            catch (Exception e)
            {
                // Any other failure goes to TriggerContextException instead of propagating.
                TriggerContextException(e);
            }
        }

        private void DoAddOrRemove(string collectorID, int hostID)
        {
            if (string.IsNullOrEmpty(SummaryID))
                throw new ModifySummaryException("No summary ID assigned to Modify Summary task.");

            var summary = PingServer.FindSummaryByUniqueID(SummaryID);
            if (summary == null)
                throw new ModifySummaryException("No summary could be found with the unique ID of " + SummaryID + ".");

            if (AddToSummary)
                summary.AddHost(collectorID, hostID);
            else
                summary.RemoveHost(collectorID, hostID);
        }

        public override string PerformTestAlert()
        {
            // Unlike PerformAction, the test lets every exception reach the caller,
            // ModifySummaryException included; on success it returns null.
            DoAddOrRemove(Collector.CollectorID, Host.HostID);

            return null;
        }

        protected override void PerformStart()
        {
        }

        protected override void PerformStop()
        {
        }
    }
}
