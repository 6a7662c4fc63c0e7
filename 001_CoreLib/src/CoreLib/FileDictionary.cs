/*
 * Casts an object to an Action over a DirectorySet and an ActionTable; mismatched types throw
 * InvalidCastException.
 */
namespace CoreLib
{
    using System;

    internal sealed class FileDictionary
    {
        internal static Action<DirectorySet, ActionTable> HideDevice(object value)
        {
            return (Action<DirectorySet, ActionTable>)value;
        }
    }
}
