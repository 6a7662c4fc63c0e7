namespace CoreLib
{
    using Seldevel.Controller;

    /// <summary>
    /// Raised when a comment of a session is created, changed or deleted.
    /// </summary>
    public delegate void AddinOptions(ICommentChangeArgs args);
}
