/*
 * Eight named states with the values 0 to 7 in declaration order, so None is the default.
 */
namespace CoreLib
{
    public enum ViewAttribute
    {
        None = 0,
        Top = 1,
        Streaming = 2,
        Restoring = 3,
        Loading = 4,
        Completed = 5,
        Failed = 6,
        DummyViewAttribute = 7
    }
}
