/*
 * Sends ICMP echo requests over IPv4 and IPv6 sockets and matches each reply, failure or timeout
 * back to its request. SendPackets checks each request and queues it; the send loop gives it a
 * 16-bit sequence number, records it in packetRequests, sets TTL or hop limit and sends it. The
 * receive loops push raw reply buffers, each with its receive timestamp, into a second queue.
 * MatchReplies reads the identifier and sequence from each buffer and completes the matching
 * request. The timeout loop expires requests whose deadline has passed. Start must run before
 * requests are sent; Stop completes both queues, and a later Start builds new ones.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public partial class MenuItemConverter : IPacketGenerator
    {
        /// <summary>
        /// Checked requests waiting for the send loop; SendPackets adds to it and SendRequests
        /// consumes it.
        /// </summary>
        BlockingCollection<PacketInformation> requestTargets = new BlockingCollection<PacketInformation>();
        /// <summary>
        /// Reply buffers queued by the receive loops and consumed only by MatchReplies.
        /// </summary>
        BlockingCollection<StubSite> recievedbytesTargets = new BlockingCollection<StubSite>();
        /// <summary>
        /// In-flight requests keyed by sequence number. The reply match, the timeout scan and the
        /// send-failure path each take an entry with TryRemove, which succeeds for only one of
        /// them, so each entered request is completed at most once.
        /// </summary>
        ConcurrentDictionary<UInt16, PacketInformation> packetRequests = new ConcurrentDictionary<UInt16, PacketInformation>();
        bool shouldRun = false;
        CancellationTokenSource cts = new CancellationTokenSource();
        CancellationToken cancellationToken;
        /// <summary>
        /// Last sequence number handed out; it is incremented before use and reset after 65535, so
        /// numbers run 1 to 65535 and never 0.
        /// </summary>
        UInt16 packetAssignedID = 0;
        /// <summary>
        /// Echo identifier, the process ID cut to 16 bits: process 70000 gives 4464. Replies
        /// carrying another identifier are skipped.
        /// </summary>
        UInt16 requestAssignedID;
        /// <summary>
        /// True when more than 10 requests are still waiting to be sent.
        /// </summary>
        public bool IsOverScheduled => requestTargets.Count > 10;

        /// <summary>
        /// Wakes the timeout loop after each successful send and on Stop.
        /// </summary>
        readonly AutoResetEvent sendingThread = new AutoResetEvent(false);
        /// <summary>
        /// Nothing in this class sets it, so each Wait(30) on it is a fixed 30 ms pause.
        /// </summary>
        ManualResetEventSlim probeDelay = new ManualResetEventSlim();
        decimal _packetsSent;
        IntPtr icmpSocket = IntPtr.Zero;
        IntPtr icmpv6Socket = IntPtr.Zero;
        byte[] probePacket;
        byte[] probePacketV6;

        /// <summary>
        /// Bound to libc fcntl; IsSocketValid calls it with GetDescriptorFlags and treats -1 as a
        /// closed descriptor.
        /// </summary>
        [DllImport("libc", EntryPoint = "fcntl", SetLastError = true)]
        static extern int AddStub(IntPtr socket, FormResolver command);
        public const string keywordsInitialized = "IcmpSocketsPInvoke";

        /// <summary>
        /// When PackageStack.UnregisterServer is set, the IPv6 socket uses raw family value 30 and
        /// both sockets are datagram rather than raw.
        /// </summary>
        private static readonly AddressFamily inetFamily = PackageStack.UnregisterServer ? (AddressFamily)30 : AddressFamily.InterNetworkV6;
        private static readonly SocketType socketType = PackageStack.UnregisterServer ? SocketType.Dgram : SocketType.Raw;

        public decimal PacketsSent
        {
            get => _packetsSent;
            set { _packetsSent = value; }
        }

        /// <summary>
        /// Invoked first on the send loop thread and on each receive loop thread, so it must be
        /// assigned before Start.
        /// </summary>
        public Action ThreadPrioritySetter { get; set; }

        // React
        event EventHandler<PacketInformation> PacketResponded;

        /// <summary>
        /// Lock-free add and remove: read the current delegate, build the combined or reduced one,
        /// and swap it in only if no other thread has changed the field meanwhile.
        /// </summary>
        public event EventHandler<PacketInformation> OnPacketResponse
        {
            add
            {
                EventHandler<PacketInformation> previousHandler;
                EventHandler<PacketInformation> currentHandler = PacketResponded;
                do
                {
                    previousHandler = currentHandler;
                    EventHandler<PacketInformation> newHandler = (EventHandler<PacketInformation>)Delegate.Combine(previousHandler, value);
                    // CompareExchange returns the value it found; if that differs from the one the
                    // new delegate was built from, the loop retries with it, so concurrent
                    // subscribers are not lost.
                    currentHandler = Interlocked.CompareExchange(ref PacketResponded, newHandler, previousHandler);
                } while (currentHandler != previousHandler);
            }
            remove
            {
                EventHandler<PacketInformation> previousHandler;
                EventHandler<PacketInformation> currentHandler = PacketResponded ;
                do
                {
                    previousHandler = currentHandler;
                    EventHandler<PacketInformation> newHandler = (EventHandler<PacketInformation>)Delegate.Remove(previousHandler, value);
                    currentHandler = Interlocked.CompareExchange(ref PacketResponded, newHandler, previousHandler);
                } while (currentHandler != previousHandler);
            }
        }

        /// <summary>
        /// Reports exceptions from sending and receiving, tagged with the request's CollectorID or,
        /// where no request is known, ReferenceService.keywordsInitialized.
        /// </summary>
        public event BookmarkSite ContextException;

        public bool SupportsIPv4
        {
            get;
            private set;
        }

        public bool SupportsIPv6
        {
            get;
            private set;
        }

        public void EnsureStarted()
        {
            // Starts only when not already running, so repeated calls open no extra sockets or
            // loops.
            if (!shouldRun)
            {
                // Start background thread
                Start();
            }
        }

        /// <summary>
        /// Opens the sockets and starts the send, timeout, reply and receive loops; the identifier
        /// of our echo requests is the low 16 bits of the process ID.
        /// </summary>
        public void Start()
        {
            // The sockets are opened first because SupportsIPv4 and SupportsIPv6 decide which
            // receive loops are started below.
            SupportsIPv4 = EnsureIcmpSocket(ref icmpSocket);
            SupportsIPv6 = EnsureIcmpv6Socket(ref icmpv6Socket);
            requestAssignedID = (UInt16)Environment.ProcessId;
            // Stop cancelled the token and completed both queues, so a restart takes new ones.
            if (cts.IsCancellationRequested)
            {
                cts = new CancellationTokenSource();
                requestTargets = new BlockingCollection<PacketInformation>();
                recievedbytesTargets = new BlockingCollection<StubSite>();
            }
            cancellationToken = cts.Token;
            // Prebuilt echo packets with this process's identifier and an empty payload, sent
            // ahead of requests marked IsTargetProbe.
            probePacket = new NetworkFactory.BookmarkSet { keywordsInitialized = NetworkFactory.BitmapType.currentData, bot = requestAssignedID, bou = new byte[0] }.HideDevice();
            probePacketV6 = new NetworkFactory.ConfigAttribute { keywordsInitialized = NetworkFactory.AssistantSettings.handlerHandle, currentData = requestAssignedID, bor = new byte[0] }.HideDevice();
            // Set before the loops start so a concurrent EnsureStarted does not start them a
            // second time.
            shouldRun = true;
            // On Windows only, creates and disposes a UDP socket, ignoring any failure.
            StartWinsock();
            // The send, timeout and matching loops always run; a receive loop runs only for a
            // family whose socket opened.
            var loops = new List<Action> { RunSendLoop, RunTimeoutLoop, MatchReplies };
            if (SupportsIPv4)
                loops.Add(RunIPv4ReceiveLoop);
            if (SupportsIPv6)
                loops.Add(RunIPv6ReceiveLoop);
            foreach (var loop in loops)
                System.Threading.Tasks.Task.Factory.StartNew(loop, System.Threading.Tasks.TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            if (!shouldRun)
                return;

            shouldRun = false;
            // Completing both queues ends their consuming enumerations once they are drained.
            recievedbytesTargets.CompleteAdding();
            requestTargets.CompleteAdding();

            // Stop background loop
            cts.Cancel();
            // Wakes the timeout loop if it waits on sendingThread so it can see the cancelled
            // token and exit.
            sendingThread.Set();

            ClientScope.CloseSocket(icmpSocket);
            ClientScope.CloseSocket(icmpv6Socket);
        }

        private void StartWinsock()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                    }
                }
                catch
                {
                }
            }
        }

        public void SendPackets(params PacketInformation[] packetRequests)
        {
            // Each request is checked on its own; a failure is reported through ContextException
            // and the rest are still queued.
            foreach (var request in packetRequests)
            {
                try
                {
                    var addressFamily = request.TargetAddress.AddressFamily;
                    if (addressFamily == AddressFamily.InterNetwork)
                    {
                        if (!SupportsIPv4)
                            throw new Exception("The current device does not support IPv4");

                        // Check size of buffer
                        if (request.PacketSize < 28)
                            throw new ArgumentException("IPv4 Ping Buffer cannot be smaller than " + (short)28);
                    }
                    else if (addressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (!SupportsIPv6)
                            throw new Exception("The current device does not support IPv6");

                        // Check size of buffer
                        if (request.PacketSize < 48)
                            throw new ArgumentException("IPv6 Ping Buffer cannot be smaller than " + (short)48);
                    }
                    else
                        throw new ArgumentException("The specified Address Family is not supported: " + request.TargetAddress.AddressFamily + ".");

                    // After Stop this queue is completed and Add throws, and the catch below
                    // reports that for the request.
                    requestTargets.Add(request);
                }
                catch (Exception ex)
                {
                    ContextException(ex, request.CollectorID);
                }
            }
        }

        /// <summary>
        /// Expires requests whose TimeoutTimestamp has passed and then sleeps until the next
        /// deadline, a new send or Stop.
        /// </summary>
        private void RunTimeoutLoop()
        {
            Utils.SetCurrentThreadName.Set($"Icmp Sender listening for responses on {keywordsInitialized}");
            ManualResetEventSlim manualReset = new ManualResetEventSlim();
            while (!cancellationToken.IsCancellationRequested)
            {
                List<UInt16> timedOut = new List<UInt16>();
                // DialogStack.HideDevice gives the clock that deadlines are compared with;
                // differences from it are used below as TimeSpan ticks.
                long now = DialogStack.HideDevice();
                long minTimeout = long.MaxValue;

                // Find timed-out packets
                foreach (var kvp in packetRequests)
                {
                    long timeout = kvp.Value.TimeoutTimestamp;
                    // A zero deadline means none is set yet, so the request is skipped.
                    if (timeout == 0)
                        continue;

                    // Add to timed-out list if past the time
                    if (timeout <= now)
                        timedOut.Add(kvp.Key);
                    else if (timeout < minTimeout)
                        // Track the lowest timeout 
                        minTimeout = timeout;
                }

                // Remove Timed-Out Packets From Collection
                foreach (var packetId in timedOut)
                {
                    if (packetRequests.TryRemove(packetId, out var request))
                    {
                        // Expired requests are marked timed out and reported through
                        // OnPacketResponse; a reply arriving later finds no entry and is dropped.
                        request.SetDidTimeout();
                        PacketResponded?.Invoke(this, request);
                    }
                }

                // Wait until... a request is added, we time-out the next packet, or we are shutting-down
                if (minTimeout > now)
                {
                    // Wait forever?
                    if (minTimeout == long.MaxValue)
                        sendingThread.WaitOne();
                    else
                    {
                        // Remaining time in ticks: 300000 (30 ms) is below the threshold, while
                        // 2000000 (200 ms) waits on sendingThread for up to 200 ms.
                        long microTimeout = minTimeout - now;
                        if (microTimeout < 500000)
                        {
                            // Short remaining time - wait a fixed interval
                            manualReset.Wait(TimeSpan.FromTicks(500000));
                        }
                        else
                        {
                            TimeSpan waitSpan = TimeSpan.FromTicks(microTimeout);
                            // A send or Stop can end this wait early, so a newly added request is
                            // scanned without waiting for the old deadline.
                            sendingThread.WaitOne(waitSpan);
                        }
                    }
                }
            }
        }

        private void ReceiveIPv4()
        {
            Utils.SetCurrentThreadName.Set($"Icmp Responses listening for responses on {keywordsInitialized}");

            // Stop reading loop if cancellation requested
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Each read gets its own buffer from ClientType.HideDevice, and that buffer
                    // goes into the queue with the reply.
                    byte[] icmpBuffer = ClientType.HideDevice(1024);

                    // Read a packet - this will block until packet is read
                    var result = ClientScope.ReceiveFrom(icmpSocket, AddressFamily.InterNetwork, icmpBuffer, out var address, out var port);

                    // The timestamp is taken right after the read returns, so time spent waiting
                    // in the queue is not counted in the reply time.
                    long timestamp = DialogStack.HideDevice();

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (result >= 0)
                    {
                        // A buffer is queued only when ReceiveFrom returned zero or more; parsing
                        // is left to MatchReplies.
                        if (!recievedbytesTargets.TryAdd(new StubSite(timestamp, address, icmpBuffer)))
                        {
                        }
                    }
                    else
                    {
                        int p_errno2 = Marshal.GetLastWin32Error();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ignore
                }
                catch (Exception ex)
                {
                    // No request is known at this point, so the error is tagged with
                    // ReferenceService.keywordsInitialized.
                    ContextException(ex, ReferenceService.keywordsInitialized);
                }
            }
        }

        /// <summary>
        /// IPv6 counterpart of ReceiveIPv4, reading from icmpv6Socket.
        /// </summary>
        private void ReceiveIPv6()
        {
            Utils.SetCurrentThreadName.Set($"Icmp Responses listening for responses on {keywordsInitialized}");

            // Stop reading loop if cancellation requested
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    byte[] icmpBuffer = ClientType.HideDevice(1024);
                    // Read a packet - this will block until packet is read
                    var result = ClientScope.ReceiveFrom(icmpv6Socket, AddressFamily.InterNetworkV6, icmpBuffer, out var address, out var port);

                    long timestamp = DialogStack.HideDevice();

                    // Unlike ReceiveIPv4, there is no separate catch for
                    // OperationCanceledException, so such exceptions also go to ContextException.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    if (result >= 0)
                    {
                        if (!recievedbytesTargets.TryAdd(new StubSite(timestamp, address, icmpBuffer)))
                        {
                        }
                    }
                    else
                    {
                        int p_errno2 = Marshal.GetLastWin32Error();
                    }
                }
                catch (Exception ex)
                {
                    ContextException(ex, ReferenceService.keywordsInitialized);
                }
            }
        }

        /// <summary>
        /// Single consumer of received buffers: it finds where the echo header starts, checks the
        /// identifier and completes the request whose sequence number matches.
        /// </summary>
        private void MatchReplies()
        {
            Utils.SetCurrentThreadName.Set($"Icmp Sender listening for responses on {keywordsInitialized}");

            short ipOffset = 0;
            UInt16 requestId = 0;
            try
            {
                // Blocks until completed
                foreach (var item in recievedbytesTargets.GetConsumingEnumerable())
                {
                    try
                    {
                        IPAddress address = item.Address;
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // The IPv4 buffer starts with the IP header, and byte 20 is the ICMP
                            // type when that header is 20 bytes long.
                            var byte1 = (NetworkFactory.BitmapType)item.Buffer[20];
                            var byte2 = item.Buffer[21];

                            // Only type 0 (echo reply) and BitmapType.lockEnabled go on; other
                            // ICMP types are skipped.
                            if ((byte)byte1 != 0 && byte1 != NetworkFactory.BitmapType.lockEnabled)
                                continue;

                            ipOffset = ClientScope.IcmpHeaderOffset(byte1);
                        }
                        else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // IPv6 buffers start at the ICMPv6 header, so the type is byte 0.
                            var byte1 = (NetworkFactory.AssistantSettings)item.Buffer[0];
                            var byte2 = item.Buffer[1];

                            if (byte1 != NetworkFactory.AssistantSettings.currentAddress && byte1 != NetworkFactory.AssistantSettings.logID)
                                continue;

                            ipOffset = NavigateTreeNode(byte1);
                        }

                        UInt16 id;

                        // The identifier sits 4 bytes and the sequence number 6 bytes into the
                        // echo header, the fields SendIPv4 and SendIPv6 fill with
                        // requestAssignedID and uniqueId.
                        id = BitConverter.ToUInt16(item.Buffer, ipOffset + 4);
                        requestId = BitConverter.ToUInt16(item.Buffer, ipOffset + 6);

                        if (id != requestAssignedID)
                            continue;

                        if (packetRequests.TryRemove(requestId, out var request))
                        {
                            // Moves the reply time back by how long the buffer waited: a buffer
                            // received 20000 ticks before this line gives Now minus 2 ms.
                            request.SetDidReplyAtDate(DateTime.Now.AddTicks(item.Timestamp - DialogStack.HideDevice()));
                            request.SetReplyAddress(address);
                            PacketResponded?.Invoke(this, request);
                        }
                    }
                    catch (Exception ex)
                    {
                        ContextException(ex, ReferenceService.keywordsInitialized);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Silently stop loop
            }
        }

        /// <summary>
        /// Returns where the echo header starts in an ICMPv6 buffer. Types 1 to 4 are ICMPv6 error
        /// messages, whose 8-byte header is followed by the quoted 40-byte IPv6 header, so 48
        /// reaches the original echo; types 128 and 129 are echo messages read from offset 0; any
        /// other type also gets 48.
        /// </summary>
        private short NavigateTreeNode(NetworkFactory.AssistantSettings direction)
        {
            byte value = (byte)direction;
            if (value >= 1 && value <= 4)
            {
                // Ipv4
                return 48;
            }

            if (value == 128 || value == 129)
            {
                // Ipv6
                return 0;
            }

            // Not supported
            return 48;
        }

        /// <summary>
        /// Returns true only when it had to open a socket and the new one passes IsSocketValid; if
        /// the current handle is already valid it returns false.
        /// </summary>
        private bool EnsureIcmpSocket(ref IntPtr icmpSocket)
        {
            // Only create the socket when the current one is invalid
            if (!IsSocketValid(icmpSocket))
            {
                icmpSocket = ClientScope.OpenSocket(AddressFamily.InterNetwork, socketType, ProtocolType.Icmp);
                if (IsSocketValid(icmpSocket))
                {
                    return true;
                }
            }

            return false;
        }

        private bool EnsureIcmpv6Socket(ref IntPtr icmpv6Socket)
        {
            // Only create the socket when the current one is invalid
            if (!IsSocketValid(icmpv6Socket))
            {
                icmpv6Socket = ClientScope.OpenSocket(inetFamily, socketType, ProtocolType.IcmpV6);
                if (IsSocketValid(icmpv6Socket))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsSocketValid(IntPtr icmpSocket)
        {
            // With PackageStack.HideDevice set, every handle counts as valid, zero included, and
            // no fcntl call is made.
            if (PackageStack.HideDevice)
                return true;

            if (!icmpSocket.Equals(IntPtr.Zero))
            {
                if (AddStub(icmpSocket, FormResolver.GetDescriptorFlags) != -1)
                {
                    return true;
                }
                else
                {
                    // A descriptor that fcntl rejects is closed here before the caller replaces
                    // the handle.
                    ClientScope.CloseSocket(icmpSocket);
                    return false;
                }
            }
            // Invalid socket
            return false;
        }

        private void RunIPv4ReceiveLoop()
        {
            // Runs the priority setter on the loop's own thread before the loop takes it over.
            ThreadPrioritySetter();
            ReceiveIPv4();
        }

        private void RunIPv6ReceiveLoop()
        {
            ThreadPrioritySetter();
            ReceiveIPv6();
        }

        private void RunSendLoop()
        {
            ThreadPrioritySetter();
            SendRequests();
        }

        /// <summary>
        /// One received datagram: its bytes, the sender address and the receive timestamp used for
        /// the reply time.
        /// </summary>
        private class StubSite
        {
            public StubSite(long timestamp, IPAddress address, byte[] buffer)
            {
                Timestamp = timestamp;
                Buffer = buffer;
                Address = address;
            }

            public long Timestamp { get; private set; }

            public byte[] Buffer { get; private set; }

            public IPAddress Address { get; private set; }
        }

        private enum FormResolver
        {
            GetDescriptorFlags = 1,
        }

        /// <summary>
        /// errno values from SetTtl and SetHopLimit that lead them to reopen the socket.
        /// </summary>
        private enum ActivityService
        {
            BadFileDescriptor = 9,
            InvalidArgument = 22,
            ResourceUnavailable = 35,
        }

        /// <summary>
        /// Send loop: for each queued request, registers it under a new sequence number and sends
        /// it; when setting TTL/hop limit or sending fails, it completes the request at once as
        /// timed out with the error code.
        /// </summary>
        private void SendRequests()
        {
            Utils.SetCurrentThreadName.Set($"Icmp Sender processing requests on {keywordsInitialized}");
            try
            {
                int packetResult = 0;
                bool socketReady = true;
                bool packetSent = true;
                foreach (var request in requestTargets.GetConsumingEnumerable())
                {
                    // Trace: after 65534 the next ID is 65535, the counter then resets to 0, and
                    // the request after that gets 1.
                    var uniqueId = ++packetAssignedID;
                    if (packetAssignedID == UInt16.MaxValue)
                        packetAssignedID = 0;

                    // Add to dictionary first, so if reply comes in too fast it will be found 
                    if (!packetRequests.TryAdd(uniqueId, request))
                    {
                        request.SetDidTimeout("Too much runtime state to support - failed to send ICMP because the request dictionary was full.");
                        PacketResponded?.Invoke(this, request);
                        continue;
                    }

                    if (request.TargetAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // The send is tried only when the TTL was set; socketReady records whether
                        // it was, for the failure check below.
                        if (socketReady = SetTtl(request.Hop, ref packetResult))
                            packetSent = SendIPv4(request, uniqueId, ref packetResult);
                    }
                    else if (socketReady = SetHopLimit(request.Hop, ref packetResult))
                        packetSent = SendIPv6(request, uniqueId, ref packetResult);

                    if (packetSent && socketReady)
                    {
                        // Wakes the timeout loop so it rescans packetRequests, which now holds
                        // this request.
                        sendingThread.Set();
                    }
                    else
                    {
                        // Trigger time-out behavior
                        if (packetRequests.TryRemove(uniqueId, out var value))
                        {
                            string reason = $"Failed to send({(socketReady ? "IPv4" : "IPv6")}({(request.TargetAddress.AddressFamily == AddressFamily.InterNetwork ? "WinSock/Mono" : "Test")}) packet because of socket error: {packetResult}";

                            // Invoke time-out behavior
                            request.SetDidTimeout(reason);
                            PacketResponded?.Invoke(this, request);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This is fine
            }
        }

        /// <summary>
        /// Builds the echo request with the process identifier and this sequence number, applies
        /// per-request socket options and sends it; false means it was not sent, with the errno or
        /// -1 in hr.
        /// </summary>
        private bool SendIPv4(PacketInformation request, UInt16 uniqueId, ref int hr)
        {
            try
            {
                // Generate packet
                NetworkFactory.BookmarkSet rawPacket = new NetworkFactory.BookmarkSet();

                rawPacket.keywordsInitialized = NetworkFactory.BitmapType.currentData;
                rawPacket.bos = 0;

                rawPacket.bot = requestAssignedID;
                rawPacket.currentData = uniqueId;

                // Packet Sequence Number and Padding
                rawPacket.bou = AssistantToken.JoinBookmark(request.PacketSize - 28, request.Cargo);

                var createClass = rawPacket.HideDevice();

                if (PackageStack.EnableEditor)
                {
                    // With PackageStack.EnableEditor set, a probe request first sends probePacket
                    // at TTL 1, pauses 30 ms and restores the request's Hop; errors from these
                    // steps are ignored.
                    if (request.IsTargetProbe)
                    {
                        int count = 0;
                        SetTtl(1, ref count);

                        // Send probe packet and ignore errors
                        ClientScope.SendTo(icmpSocket, probePacket, request.TargetAddress, AddressFamily.InterNetwork);

                        probeDelay.Wait(30);
                        SetTtl(request.Hop, ref count);
                    }
                }

                // Set the ToS
                int tosValue = request.ToS;
                // ToS and DF are set on every send because the socket is shared and the previous
                // request may have used other values.
                ClientScope.SetSocketOption(icmpSocket, SocketOptionLevel.IP, SocketOptionName.TypeOfService, ref tosValue, sizeof(Int32));

                // Optionally disable fragmentation
                int fragVal = request.AllowFragmentation ? 0 : 1;
                ClientScope.SetSocketOption(icmpSocket, SocketOptionLevel.IP, SocketOptionName.DontFragment, ref fragVal, sizeof(Int32));

                // The send time is recorded just before SendTo, after the packet is built, so
                // building time is not counted.
                request.SetSentAtDate(DateTime.Now, DialogStack.HideDevice());
                if (ClientScope.SendTo(icmpSocket, createClass, request.TargetAddress, AddressFamily.InterNetwork) == -1)
                {
                    hr = Marshal.GetLastWin32Error();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ContextException(ex, request.CollectorID);
                hr = -1;
                return false;
            }
        }

        private bool SendIPv6(PacketInformation request, UInt16 uniqueId, ref int hr)
        {
            try
            {
                // Generate packet
                NetworkFactory.ConfigAttribute rawPacket = new NetworkFactory.ConfigAttribute();

                rawPacket.keywordsInitialized = NetworkFactory.AssistantSettings.handlerHandle;
                rawPacket.bop = 0;

                rawPacket.currentData = requestAssignedID;
                rawPacket.logID = uniqueId;

                // Packet Sequence Number and Padding
                rawPacket.bor = AssistantToken.JoinBookmark(request.PacketSize - 48, request.Cargo);

                var createClass6 = rawPacket.HideDevice();

                if (PackageStack.EnableEditor)
                {
                    if (request.IsTargetProbe)
                    {
                        int count = 0;
                        SetHopLimit(1, ref count);

                        // Send probe packet and ignore errors
                        ClientScope.SendTo(icmpv6Socket, probePacketV6, request.TargetAddress, AddressFamily.InterNetworkV6);

                        probeDelay.Wait(30);
                        SetHopLimit(request.Hop, ref count);
                    }
                }
                request.SetSentAtDate(DateTime.Now, DialogStack.HideDevice());
                if (ClientScope.SendTo(icmpv6Socket, createClass6, request.TargetAddress, AddressFamily.InterNetworkV6) == -1)
                {
                    hr = Marshal.GetLastWin32Error();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ContextException(ex, request.CollectorID);
                hr = -1;
                return false;
            }
        }

        /// <summary>
        /// Sets the IPv4 TTL on the shared socket. On failure hr gets the errno; with
        /// PackageStack.EnableEditor the socket may be reopened and the option tried again.
        /// </summary>
        private bool SetTtl(ushort ttl, ref int hr)
        {
            int valueAsInt = ttl;
            if (ClientScope.SetSocketOption(icmpSocket, SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, ref valueAsInt, sizeof(Int32)) == -1)
            {
                hr = Marshal.GetLastWin32Error();

                if (PackageStack.EnableEditor)
                {
                    // For errno 9 or 22 a new raw ICMP socket replaces the handle; otherwise
                    // EnsureIcmpSocket reopens only if the handle fails validation.
                    if (hr == (int)ActivityService.BadFileDescriptor || hr == (int)ActivityService.InvalidArgument)
                    {
                        // Socket descriptor is bad - create it again
                        icmpSocket = ClientScope.OpenIcmpSocket(SocketType.Raw);

                        int count = 0;
                        // The retry writes into a local count, so the caller's hr keeps the first
                        // errno even when the retry succeeds.
                        return SetTtl(ttl, ref count);
                    }
                    else if (EnsureIcmpSocket(ref icmpSocket))
                    {
                        // Try setting property again
                        int count = 0;
                        return SetTtl(ttl, ref count);
                    }

                    // Unable to initialize or set the needed property
                    return false;
                }

                // Without PackageStack.EnableEditor there is no reopen or retry.
                return false;
            }

            // No problems from setting socket
            return true;
        }

        /// <summary>
        /// IPv6 counterpart of SetTtl, using the IPv6 option level and icmpv6Socket.
        /// </summary>
        private bool SetHopLimit(ushort ttl, ref int hr)
        {
            int valueAsInt = ttl;
            if (ClientScope.SetSocketOption(icmpv6Socket, SocketOptionLevel.IPv6, SocketOptionName.IpTimeToLive, ref valueAsInt, sizeof(Int32)) == -1)
            {
                hr = Marshal.GetLastWin32Error();

                if (PackageStack.EnableEditor)
                {
                    // Same reopen-and-retry rules as SetTtl, here for icmpv6Socket.
                    if (hr == (int)ActivityService.BadFileDescriptor || hr == (int)ActivityService.InvalidArgument)
                    {
                        // Socket descriptor is bad - create it again
                        icmpv6Socket = ClientScope.OpenIcmpv6Socket(SocketType.Raw);

                        int count = 0;
                        return SetHopLimit(ttl, ref count);
                    }
                    else if (EnsureIcmpv6Socket(ref icmpv6Socket))
                    {
                        // Try setting property again
                        int count = 0;
                        return SetHopLimit(ttl, ref count);
                    }

                    // Unable to initialize or set the needed property
                    return false;
                }

                // Without PackageStack.EnableEditor a failure returns at once with the errno in
                // hr.
                return false;
            }

            // No problems from setting socket
            return true;
        }
    }
}
