/*
 * Delegate type for handlers that receive IProgressChangedEventArgs and return nothing.
 */
namespace CoreLib
{
    using Seldevel.Model;

    public delegate void ViewProvider(IProgressChangedEventArgs args);
}
