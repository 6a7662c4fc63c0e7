/*
 * Delegate type for handlers that receive an Alert, one of its AlertAction values and a message
 * text.
 */
namespace CoreLib
{
    using Seldevel.Alerts;

    public delegate void TextFileInvoker(Alert alert, AlertAction action, string message);
}
