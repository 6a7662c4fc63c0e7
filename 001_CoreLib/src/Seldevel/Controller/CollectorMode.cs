/*
 * Backed by a byte, so the values 0 to 2 fit in one byte; Local is the default.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public enum CollectorMode : byte
    {
        Local = 0,
        Magneto = 1,
        Sentinel = 2,
    }
}
