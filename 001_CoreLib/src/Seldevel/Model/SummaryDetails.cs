using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Remoting;

namespace Seldevel.Model
{
    /// <summary>
    /// Objects of this type are served in collections and shown as summaries;
    /// a minimal stand-in while the application is loading or the underlying user interface
    /// interactions don't need the entire object.
    /// </summary>
    [ConstructClass(ConstructType.Passive)]
    public class SummaryDetails : ISummaryDetails, INotifyPropertyChanged
    {
        public SummaryDetails() { }

        #region ISummaryDetails

        private bool _isAllTargets;
        /// <summary>
        /// Gives a recommendation of whether this is a normal target to remove,
        /// or a pseudo-target created on-the-fly as a container (such as "All Results")
        /// </summary>
        public bool IsAllTargets
        {
            get { return _isAllTargets; }
            // Each setter raises PropertyChanged only when the value actually differs, so repeated
            // assignment of the same value is silent.
            set { if (_isAllTargets != value) { _isAllTargets = value; OnPropertyChanged(); } }
        }
        private string _uniqueID;
        public string UniqueID
        {
            get { return _uniqueID; }
            set { if (_uniqueID != value) { _uniqueID = value; OnPropertyChanged(); } }
        }
        private string _name;
        public string Name
        {
            get { return _name; }
            set { if (_name != value) { _name = value; OnPropertyChanged(); } }
        }
        private int _dbID;
        public int DbID
        {
            get { return _dbID; }
            set { if (_dbID != value) { _dbID = value; OnPropertyChanged(); } }
        }
        private string _configurationID;
        public string ConfigurationID
        {
            get { return _configurationID; }
            set { if (_configurationID != value) { _configurationID = value; OnPropertyChanged(); } }
        }
        private List<ISummaryItem> _hosts;
        public List<ISummaryItem> Hosts
        {
            get { return _hosts; }
            // Compared by reference, so changing items inside the same list raises no
            // notification.
            set { if (_hosts != value) { _hosts = value; OnPropertyChanged(); } }
        }
        /// <summary>
        /// Pseudo-targets such as an aggregate container are never offered for deletion.
        /// </summary>
        public bool Deletable { get { return !IsAllTargets; } }
        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Notifies subscribers that a property value has changed on this host.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Copies the host list reference, not its items; both objects then share one list. Throws
        /// on a null summary.
        /// </summary>
        public static SummaryDetails FromSummary(ISummary summary)
        {
            return new SummaryDetails
            {
                IsAllTargets = summary.IsAllTargets,
                UniqueID = summary.UniqueID,
                Name = summary.Name,
                DbID = summary.DbID,
                ConfigurationID = summary.ConfigurationID,
                Hosts = summary.Hosts,
            };
        }
    }
}
