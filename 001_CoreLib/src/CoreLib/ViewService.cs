/*
 * Delegate type that takes an ActionTable host and a long update number.
 */
namespace CoreLib
{
    public delegate void ViewService(ActionTable host, long updateNumber);
}
