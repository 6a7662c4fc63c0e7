/*
 * Three modes: Default is 0, String is 1 and File is 2.
 */
namespace Seldevel.Controller
{
    public enum AdvancedCargo
    {
        Default = 0,
        String = 1,
        File = 2
    }
}
