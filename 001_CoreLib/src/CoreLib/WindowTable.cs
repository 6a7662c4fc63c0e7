/*
 * Two-value enum in which None is 0 and Clear is 1, so the default is None.
 */
namespace CoreLib
{
    public enum WindowTable
    {
        None = 0,

        Clear = 1
    }
}
