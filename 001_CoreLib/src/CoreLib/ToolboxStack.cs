namespace CoreLib
{
    /// <summary>
    /// Only its name is in the tree: the unused shim ActivatorService names it and nothing describes it, so it
    /// is declared without members for that shim to compile.
    /// </summary>
    public sealed class ToolboxStack
    {
    }
}
