/*
 * Holds a single SendEmail action instance in an internal static field.
 */
namespace CoreLib
{
    using Seldevel.Alerts.Actions;

    sealed class ToolboxConverter
    {
        internal static SendEmail Value;
    }
}
