/*
 * Casts an object to an Action taking a string and an int; mismatched types throw.
 */
namespace CoreLib
{
    using System;

    internal sealed class EditorToken
    {
        internal static Action<string, int> HideDevice(object value)
        {
            return (Action<string, int>)value;
        }
    }
}
