namespace CoreLib
{
    using System;

    internal sealed class SymbolTree
    {
        internal static Action HideDevice(object value)
        {
            return (Action)value;
        }
    }
}
