/*
 * Holds one parameterless System.Action delegate in an internal static field.
 */
namespace CoreLib
{
    sealed class VectorManager
    {
        internal static System.Action Value;
    }
}
