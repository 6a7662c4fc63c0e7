/*
 * Operating system kinds, where NotSpecified is 0 and therefore the enum default.
 */
namespace Seldevel.Common
{
    public enum ProductOS
    {
        NotSpecified = 0,
        Windows = 1,
        Mac = 2,
        iOS = 3,
        Android = 4
    }
}
