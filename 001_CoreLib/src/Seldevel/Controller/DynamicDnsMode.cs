/*
 * Two modes, Off as the default 0 and Auto as 1, taken by ICollector.SetDynamicDnsMode.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public enum DynamicDnsMode
    {
        Off = 0,
        Auto = 1,
    }
}
