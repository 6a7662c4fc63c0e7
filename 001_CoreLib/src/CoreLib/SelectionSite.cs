/*
 * A packet generator driven by hand: sending does no network work and only signals and reports
 * each packet so a caller can observe it. SendPackets sets PacketSentSignal and passes each packet
 * to the PacketSent callback, and WaitForPacket blocks on that signal. RaisePacketResponse
 * delivers a chosen reply to OnPacketResponse subscribers. Start, EnsureStarted and Stop are
 * empty, so no setup order is needed.
 */
namespace CoreLib
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Seldevel.PacketGenerator;

    public class SelectionSite : IPacketGenerator
    {
        public decimal PacketsSent
        {
            get { return packetsSent; }
            set { packetsSent = value; }
        }
        private decimal packetsSent = 0;

        public Action ThreadPrioritySetter
        {
            get { return threadPrioritySetter; }
            set { threadPrioritySetter = value; }
        }
        private Action threadPrioritySetter;

        public bool IsOverScheduled
        {
            get { return false; }
        }

        public WindowStream PacketSent;

        /// <summary>
        /// Lock-free subscription: the combined delegate is swapped in only if the field still
        /// holds the value it was built from. If another thread changed it in the meantime, the
        /// loop retries with the newer value, so no handler is lost.
        /// </summary>
        public event EventHandler<PacketInformation> OnPacketResponse
        {
            add
            {
                var prevEvent = onPacketResponse;
                EventHandler<PacketInformation> assumedEvent;
                do
                {
                    assumedEvent = prevEvent;
                    var newEvent = (EventHandler<PacketInformation>)Delegate.Combine(assumedEvent, value);
                    prevEvent = Interlocked.CompareExchange(ref onPacketResponse, newEvent, assumedEvent);
                } while (prevEvent != assumedEvent);
            }
            remove
            {
                var prevEvent = onPacketResponse;
                EventHandler<PacketInformation> assumedEvent;
                do
                {
                    assumedEvent = prevEvent;
                    var newEvent = (EventHandler<PacketInformation>)Delegate.Remove(assumedEvent, value);
                    prevEvent = Interlocked.CompareExchange(ref onPacketResponse, newEvent, assumedEvent);
                } while (prevEvent != assumedEvent);
            }
        }
        private EventHandler<PacketInformation> onPacketResponse;

        /// <summary>
        /// Uses the same compare-and-swap retry as OnPacketResponse, applied to the exception
        /// handlers.
        /// </summary>
        public event BookmarkSite ContextException
        {
            add
            {
                var prevEvent = contextException;
                BookmarkSite assumedEvent;
                do
                {
                    assumedEvent = prevEvent;
                    var newEvent = (BookmarkSite)Delegate.Combine(assumedEvent, value);
                    prevEvent = Interlocked.CompareExchange(ref contextException, newEvent, assumedEvent);
                } while (prevEvent != assumedEvent);
            }
            remove
            {
                var prevEvent = contextException;
                BookmarkSite assumedEvent;
                do
                {
                    assumedEvent = prevEvent;
                    var newEvent = (BookmarkSite)Delegate.Remove(assumedEvent, value);
                    prevEvent = Interlocked.CompareExchange(ref contextException, newEvent, assumedEvent);
                } while (prevEvent != assumedEvent);
            }
        }
        private BookmarkSite contextException;


        public const string GeneratorId = "UnitTester";

        /// <summary>
        /// An AutoResetEvent releases one waiter per Set, and Sets do not add up: three packets
        /// sent before one WaitForPacket call leave nothing for a second call to consume.
        /// </summary>
        public AutoResetEvent PacketSentSignal = new AutoResetEvent(false);
        public TaskCompletionSource<PacketInformation> ResponseSource = new TaskCompletionSource<PacketInformation>();

        /// <summary>
        /// Sets the signal before each callback, so a thread blocked in WaitForPacket may resume
        /// before PacketSent has run for that packet.
        /// </summary>
        public void SendPackets(params PacketInformation[] packets)
        {
            foreach (var info in packets)
            {
                var requestSent = PacketSentSignal.Set();
                if (PacketSent != null)
                {
                    PacketSent(info);
                }
            }
        }

        public void RaisePacketResponse(PacketInformation packet)
        {
            // Delays the callback by at least one millisecond, then invokes the subscribers on the
            // calling thread.
            Thread.Sleep(1);
            onPacketResponse(this, packet);
        }

        public void WaitForPacket()
        {
            // Blocks with no timeout until a send has set the signal, and consumes it.
            var success = PacketSentSignal.WaitOne();
        }

        public void Start()
        {
        }

        public void EnsureStarted()
        {
        }

        public void Stop()
        {
        }
    }
}
