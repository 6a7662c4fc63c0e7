/*
 * Holds one result record, fixed at construction: a target address, the address that replied, a
 * latency and a status text. ToString renders the record as one line, in a short form when
 * HideDevice is true.
 */
using System;
using System.Net;

namespace CoreLib
{
    public class DirectoryQueue
    {
        private IPAddress replyAddress;
        private IPAddress targetAddress;
        private TimeSpan latency;
        private string statusMessage;

        public DirectoryQueue(IPAddress targetAddress, IPAddress replyAddress, TimeSpan latency, string statusMessage)
        {
            TargetAddress = targetAddress;
            ReplyAddress = replyAddress;
            Latency = latency;
            StatusMessage = statusMessage;
        }

        /// <summary>
        /// Leaves ReplyAddress null and Latency at zero, so the long ToString form would print an
        /// empty reply and 0.00.
        /// </summary>
        public DirectoryQueue(IPAddress targetAddress, string statusMessage)
        {
            TargetAddress = targetAddress;
            StatusMessage = statusMessage;
        }

        public bool HideDevice => ReplyAddress == VectorQueue.Value;

        public IPAddress ReplyAddress
        {
            get => replyAddress;
            private set => replyAddress = value;
        }

        public IPAddress TargetAddress
        {
            get => targetAddress;
            private set => targetAddress = value;
        }

        public TimeSpan Latency
        {
            get => latency;
            private set => latency = value;
        }

        public string StatusMessage
        {
            get => statusMessage;
            private set => statusMessage = value;
        }

        public override string ToString()
        {
            return HideDevice ? string.Format("{0} ending", TargetAddress) : string.Format("{0} <- {1} [{2:0.00} {3}]", TargetAddress, ReplyAddress, Latency.TotalMilliseconds, StatusMessage);
        }
    }
}
