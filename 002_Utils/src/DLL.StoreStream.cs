/*
 * Declares DllHelper, an empty class with no state and only a parameterless constructor.
 */
namespace Utils
{
    public class DllHelper
    {
        public DllHelper()
        {
        }
    }
}
