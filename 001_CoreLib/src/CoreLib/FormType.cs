namespace CoreLib
{
    /// <summary>
    /// Casts an object to BookmarkSite; an incompatible object throws InvalidCastException.
    /// </summary>
    internal sealed class FormType
    {
        internal static BookmarkSite HideDevice(object value)
        {
            return (BookmarkSite)value;
        }
    }
}
