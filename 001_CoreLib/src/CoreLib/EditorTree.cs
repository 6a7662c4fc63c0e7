/*
 * Casts an object to an Action taking ClientSet; null stays null, mismatched types throw.
 */
namespace CoreLib
{
    using System;

    internal sealed class EditorTree
    {
        internal static Action<ClientSet> HideDevice(object value)
        {
            return (Action<ClientSet>)value;
        }
    }
}
