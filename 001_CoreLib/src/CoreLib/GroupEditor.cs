namespace CoreLib
{
    using System;
    using Seldevel.Settings;

    internal sealed class GroupEditor
    {
        /// <summary>
        /// Casts an object to an Action taking ServerConfiguration; null passes, and mismatched
        /// types throw.
        /// </summary>
        internal static Action<ServerConfiguration> HideDevice(object value)
        {
            return (Action<ServerConfiguration>)value;
        }
    }
}
