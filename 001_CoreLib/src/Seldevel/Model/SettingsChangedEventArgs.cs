/*
 * Passive remoting payload naming the collector and configuration of a settings change.
 */
using Remoting;

namespace Seldevel.Model
{
    [ConstructClass(ConstructType.Passive)]
    public class SettingsChangedEventArgs : ISettingsChangedEventArgs
    {
        public SettingsChangedEventArgs() { }
        public string CollectorID { get; set; }
        public string ConfigID { get; set; }
    }
}
