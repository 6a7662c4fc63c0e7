namespace CoreLib
{
    using System.Collections.Generic;
    using MagHubShared.Messaging.Messages.SentinelMessages;

    internal sealed class NodeProvider
    {
        /// <summary>
        /// Resets the referenced enumerator over a List of SampleSetMessageData to its default,
        /// detaching it from any list.
        /// </summary>
        internal static void HideDevice(ref List<SampleSetMessageData>.Enumerator target)
        {
            target = default(List<SampleSetMessageData>.Enumerator);
        }
    }
}
