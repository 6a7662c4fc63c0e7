/*
 * Resolves each request through an HTTP service, then replays the reply once its measured latency
 * has passed. SendPackets queries the service per request, records a reply address and latency or
 * a timeout, and files the request in pendingReplies under the tick when it is due. A long-running
 * ProcessReplies loop, started by Start and ended through the cancellation token by Stop, raises
 * OnPacketResponse for due entries. Errors go to ContextException with the request's CollectorID.
 */
namespace CoreLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Seldevel.PacketGenerator;
    using Seldevel.Settings;

    public class StoreTree
          : IPacketGenerator
    {
        /// <summary>
        /// Matches the service's JSON reply. Because latency starts as NaN, a reply without it is
        /// not treated as a timeout and goes on to address parsing.
        /// </summary>
        private class JsonReply
        {
            public string ip;
            public float latency = float.NaN;
        }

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

        /// <summary>
        /// Lock-free add and remove: the delegate is replaced only while the field still holds the
        /// value it was built from, otherwise the loop retries.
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
        /// Replies waiting to be raised, keyed by due tick in ascending order. SendPackets and
        /// ProcessReplies both use it, always under a lock on this list.
        /// </summary>
        private readonly SortedList<long, PacketInformation> pendingReplies = new SortedList<long, PacketInformation>();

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
        private readonly AutoResetEvent repliesQueued = new AutoResetEvent(false);
        private HttpClient httpClient;
        private CancellationTokenSource cancellationSource = new CancellationTokenSource();
        private CancellationToken cancellationToken;
        /// <summary>
        /// The latency value in a service reply that marks a timeout; it is compared exactly.
        /// </summary>
        private const float TimeoutLatency = -32768f;

        public void Start()
        {
            // A process-wide setting of up to 100 concurrent connections per endpoint that
            // ServicePointManager manages, so it also reaches other HTTP code in the process.
            ServicePointManager.DefaultConnectionLimit = 100;
            httpClient = new HttpClient();
            isStarted = true;
            // A fresh token source on each start, so a restart after Stop does not pick up the
            // cancelled token.
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;
            var t = Task.Factory.StartNew(ProcessReplies, TaskCreationOptions.LongRunning);
        }

        public void EnsureStarted()
        {
            if (isStarted == false)
            {
                Start();
            }
        }

        /// <summary>
        /// Cancelling stops the reply loop only after its current wait ends, which can take up to
        /// two seconds or until the next due reply. Replies still pending are then never raised.
        /// </summary>
        public void Stop()
        {
            if (isStarted == false)
            {
                return;
            }

            httpClient.Dispose();
            isStarted = false;
            cancellationSource.Cancel();
        }
        private bool isStarted;

        private void ProcessReplies()
        {
            // The token is copied once, so this loop keeps watching the token of the Start call
            // that launched it.
            var token = cancellationToken;
            while (token.IsCancellationRequested == false)
            {
                TimeSpan maxTimeout;
                // Read once per pass, so every entry is judged against the same instant.
                var reference = DialogStack.HideDevice();
                lock (pendingReplies)
                {
                    // Walks backwards so RemoveAt does not shift entries not yet visited; as a
                    // result, due replies are raised latest first.
                    for (var i = pendingReplies.Keys.Count - 1; i >= 0; i -= 1)
                    {
                        if (pendingReplies.Keys[i] <= reference)
                        {
                            var reply = pendingReplies.Values[i];
                            if (onPacketResponse != null)
                            {
                                try
                                {
                                    // A throwing handler must not end the loop: the error goes to
                                    // ContextException and the entry is still removed.
                                    onPacketResponse(this, reply);
                                }
                                catch (Exception ex)
                                {
                                    var exceptionHandler = contextException;
                                    if (exceptionHandler != null)
                                    {
                                        exceptionHandler(ex, reply.CollectorID);
                                    }
                                }
                            }
                            pendingReplies.RemoveAt(i);
                        }
                    }

                    if (pendingReplies.Count > 0)
                    {
                        // Every entry at or before the reference has been removed, so Keys[0] is
                        // the earliest future reply and the wait is positive. For example, a key
                        // 50,000 ticks ahead gives a 5 ms wait.
                        maxTimeout = TimeSpan.FromTicks(pendingReplies.Keys[0] - reference);
                    }
                    else
                    {
                        maxTimeout = TimeSpan.FromSeconds(2);
                    }
                }

                var signaled = repliesQueued.WaitOne(maxTimeout);
            }
        }

        public const string GeneratorId = "SimulatorPacketGen";

        /// <summary>
        /// Read from TreeNodeCollection.HideDevice under a key built at run time; SendPackets calls
        /// this for every request.
        /// </summary>
        public static string GetServiceAddress()
        {
            return TreeNodeCollection.HideDevice.Value<string>(StreamEventArgs.HideDevice(36373));
        }

        /// <summary>
        /// Being async void, this hands control back to the caller at the first awaited HTTP call
        /// and cannot be awaited. Requests go one at a time, each awaited before the next.
        /// </summary>
        public async void SendPackets(params PacketInformation[] packetRequests)
        {
            try
            {
                var requests = packetRequests;
                for (var index = 0;
                        index < requests.Length;
                        index += 1)
                {
                    var request = requests[index];
                    try
                    {
                        var baseUrl = GetServiceAddress();
                        var url = new UriBuilder(string.Format(StreamEventArgs.HideDevice(50151), baseUrl));
                        var args = string.Format(StreamEventArgs.HideDevice(108895), request.TargetAddress, request.Hop);
                        // UriBuilder.Query includes its leading '?'. A length over one means a
                        // query already exists, and its '?' is dropped because the setter adds its
                        // own.
                        if (url.Query != null
                                && url.Query.Length > 1)
                        {
                            url.Query = url.Query.Substring(1) + StreamEventArgs.HideDevice(55710) + args;
                        }
                        else
                        {
                            url.Query = args;
                        }

                        var reply = await httpClient.GetStringAsync(url.Uri);
                        var replyInfo = JsonConvert.DeserializeObject<JsonReply>(reply);
                        var latency = replyInfo.latency;
                        if (latency == TimeoutLatency)
                        {
                            request.SetDidTimeout();
                        }
                        else
                        {
                            // IPAddress.Parse throws on a missing or malformed ip; the general
                            // catch then reports that through ContextException.
                            var replyAddress = IPAddress.Parse(replyInfo.ip);
                            request.SetReplyAddress(replyAddress);
                            request.SetLatency(latency);
                        }
                    }
                    catch (WebException)
                    {
                        request.SetDidTimeout();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        var exceptionHandler = contextException;
                        if (exceptionHandler != null)
                        {
                            exceptionHandler(ex, request.CollectorID);
                        }
                    }

                    // Any path that set no address ends here as a timeout: a timeout marker, a
                    // cancelled request or a reported error.
                    if (request.ReplyAddress == null)
                    {
                        request.SetDidTimeout();
                    }
                    // The due time is in TimeSpan ticks, 10,000 per millisecond. A 25 ms latency
                    // is due 250,000 ticks after now, and a timeout is due after the request's
                    // Timeout.
                    var replyTime = request.IsTimeout ? request.Timeout : TimeSpan.FromMilliseconds(request.Latency);
                    var requestResolvedTime = DialogStack.HideDevice() + replyTime.Ticks;
                    lock (pendingReplies)
                    {
                        // SortedList rejects duplicate keys, so a request resolving on an occupied
                        // tick is moved to the next free tick.
                        while (pendingReplies.ContainsKey(requestResolvedTime))
                        {
                            requestResolvedTime += 1;
                        }
                        pendingReplies.Add(requestResolvedTime, request);
                    }
                }

                // Signalled once per batch, so during a long batch the loop sees new entries only
                // when this runs or its own wait ends.
                var signaled = repliesQueued.Set();
            }
            catch (Exception ex)
            {
                // Reports errors that escape the handling of each request. They are named after
                // the first request's CollectorID, or after ReferenceService.keywordsInitialized
                // when there is no first request or it is null.
                var handler = contextException;
                if (handler != null)
                {
                    var error = ex;
                    string name;
                    var first = packetRequests.FirstOrDefault();
                    if (first == null)
                    {
                        name = ReferenceService.keywordsInitialized;
                    }
                    else
                    {
                        name = first.CollectorID;
                    }
                    handler(error, name);
                }
            }
        }
    }
}
