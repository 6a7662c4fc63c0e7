/*
 * Names the collector plus both the ID and the display name of a configuration, as three numbered
 * members.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IConfigurationChangedArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        string ConfigurationID { get; set; }

        [Member(3)]
        string ConfigurationName { get; set; }
    }
}
