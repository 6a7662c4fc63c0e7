/*
 * Serves pages and actions for IScreenRequest objects, and returns named resources either as bytes
 * or as strings.
 */
namespace ScreenService
{
    public interface IScreenService
    {
        IScreenResponse GetPage(IScreenRequest request);

        IScreenResponse DoAction(IScreenRequest request);

        byte[] GetBinaryResource(string resourceName);

        string GetStringResource(string resourceName);
    }
}
