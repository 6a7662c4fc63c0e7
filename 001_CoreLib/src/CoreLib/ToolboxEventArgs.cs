/*
 * Delegate type for callbacks that take only a message string and return nothing.
 */
namespace CoreLib
{
    public delegate void ToolboxEventArgs(string message);
}
