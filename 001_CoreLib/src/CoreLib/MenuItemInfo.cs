namespace CoreLib
{
    using System;

    internal sealed class MenuItemInfo
    {
        /// <summary>
        /// Casts an object to an Action taking BitmapStack; mismatched types throw.
        /// </summary>
        internal static Action<BitmapStack> HideDevice(object value)
        {
            return (Action<BitmapStack>)value;
        }
    }
}
