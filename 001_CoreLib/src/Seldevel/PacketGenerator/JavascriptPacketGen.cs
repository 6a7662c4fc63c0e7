using Jint;
using Jint.Native;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using CoreLib;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// Hands packet requests to a script engine and reports results through OnPacketResponse; Start
    /// must be called exactly once before SendPackets or Stop.
    /// </summary>
    public class JavascriptPacketGen : IPacketGenerator //Javascript packet generators
    {
        public bool IsDebugging;
        protected bool _started;
        private Jint.Engine _engine;
        private BufferBlock<PacketInformation> _packetRequests;
        private CancellationTokenSource _cancelToken;
        private ConcurrentExclusiveSchedulerPair _syncCtx;
        private PacketGenInfo _genInfo;
        private string _engineJsCode;
        public Func<HttpClient> PlatformHttpClientFactory;

        public JavascriptPacketGen(PacketGenInfo genInfo = null)
        {
            _genInfo = genInfo;
        }

        public decimal PacketsSent { get; set; }

        public Action ThreadPrioritySetter { get; set; }

        public event BookmarkSite ContextException;
        public event EventHandler<PacketInformation> OnPacketResponse;
        public event Action AboutToExecuteJSEngine;

        public bool IsOverScheduled { get { return false; } }

        public Jint.Engine Engine { get { return _engine; } }

        public Func<string> GetEngineJavascriptCode { get; set; }

        public void EnsureStarted()
        {
            if (!_started)
                Start();
        }

        /// <summary>
        /// Throws if already started or if GetEngineJavascriptCode returns null, empty or
        /// whitespace; GetEngineJavascriptCode and ThreadPrioritySetter must both be set first.
        /// </summary>
        public void Start()
        {
            if (_started)
                throw new Exception("Start can only be called once on packet generators");

            _engineJsCode = GetEngineJavascriptCode();

            if (String.IsNullOrWhiteSpace(_engineJsCode))
                throw new Exception("Javascript packet generators cannot function without an Engine");

            // Flags the generator as started before the engine runs, so a failure in the script
            // still leaves it started and a second Start throws.
            _started             = true;
            _cancelToken         = new CancellationTokenSource();
            _packetRequests      = new BufferBlock<PacketInformation>();
            _syncCtx             = new ConcurrentExclusiveSchedulerPair();
            var syncCtx          = new SingleThreadSynchronizationContext();

            // Installs the single-thread context on the calling thread, so awaits there, and the
            // servicer task below, resume on one dedicated queue thread.
            SynchronizationContext.SetSynchronizationContext(syncCtx);

            // Creates a queue that lives on it's own thread
            Task processingTask = Task.Factory.StartNew(() => 
            {
                // ThreadPrioritySetter has no null check, so it must be assigned before Start.
                ThreadPrioritySetter();
                PacketSendServicer();
            },
            _cancelToken.Token,
            TaskCreationOptions.LongRunning, // LongRunning hints to the task scheduler to create a new thread (rather then using threadpool threads)
            TaskScheduler.FromCurrentSynchronizationContext()); // We must run in current context so the packet queue that lives on a random thread makes 'await' work properly
            // AllowClr takes assemblies, so the script can reach every CLR type in the assemblies
            // that define these types, not only these types.
            var allowedTypes = new [] { typeof(string), typeof(PacketInformation), typeof(Version), typeof(OperationCanceledException), typeof(Exception) };

            _engine = new Jint.Engine(cfg => 
            {
                cfg.AllowClr(allowedTypes.Select(t => t.GetTypeInfo().Assembly).ToArray());

                cfg.DebugMode(IsDebugging);
            });

            _engine.SetValue("native", this);                                                       // Exposes any external functions needed
            _engine.SetValue("JsAwait", new Action<Task, Func<JsValue, JsValue[], JsValue>>(JsAwait)); // An await function for JS (since JS cannot await Tasks)
            _engine.SetValue("console_log", new Action<object>(Console.WriteLine));                    // Makes debugging easier, console.log is hidden in tasks
            _engine.SetValue("OnPacketResponse", new Action<PacketInformation>(p => OnPacketResponse(this, p)));   // Packet events can only be invoked this way
            _engine.SetValue("CreateHttpClient", new Func<HttpClient>(CreateNewHttpClient));            // HttpClient cannot be constructed in JavaScript, thus this helper method

            AboutToExecuteJSEngine?.Invoke();

            _engine.Execute(_engineJsCode);
            // The script must define a global "launch" function, and also "PerformDetection",
            // which the servicer invokes for each request.
            JsValue launchResult = _engine.Invoke("launch", new JsValue[0]);
        }

        /// <summary>
        /// Lets script code wait on a Task with a Node-style callback: (null, result) on success,
        /// (error, null) on failure.
        /// </summary>
        public async void JsAwait(Task task, Func<JsValue, JsValue[], JsValue> callback)
        {
            try
            {
                await task;
                // Reads Result by reflection, so a Task without a result type still needs a Result
                // property to pass this step.
                var resultObject = task.GetType().GetProperty("Result").GetValue(task);
                var jsResultObject = JsValue.FromObject(_engine, resultObject);
                try
                {
                    callback(JsValue.Undefined, new[] { JsValue.Null, jsResultObject });
                }
                catch (Exception ex)
                {
                    // Catch exceptions in the callback
                    ContextException(ex, null);
                }
            }
            catch (Exception ex)
            {
                // Catch exceptions in the awaited task
                callback(JsValue.Undefined, new[] { JsValue.FromObject(_engine, ex), JsValue.Null });
            }
        }

        public void Stop()
        {
            if (_started)
                _started = false;

            // Completing the block lets the servicer drain what is queued and end its loop; Stop
            // before Start throws because the block is still null.
            _packetRequests.Complete();
            _cancelToken.Cancel();
        }

        public void SendPackets(params PacketInformation[] packetRequests)
        {
            foreach (var packet in packetRequests)
            {
                // Post returns false once the block is completed, so packets sent after Stop are
                // dropped silently.
                bool success = _packetRequests.Post(packet);
            }
        }

        /// <summary>
        /// Runs requests one at a time, so the engine is never entered by two packets at once.
        /// </summary>
        private async void PacketSendServicer()
        {
            try
            {
                while (await _packetRequests.OutputAvailableAsync())
                {
                    PacketInformation p = await _packetRequests.ReceiveAsync();
                    try
                    {
                        _engine.Invoke("PerformDetection", p);
                    }
                    catch (Exception ex)
                    {
                        // A failed detection still produces a response, marked not participating,
                        // so callers waiting on every packet are not left hanging.
                        p.SetNotParticipating(null);
                        OnPacketResponse(this, p);

                        // Unwraps one level so the reported error is the script's own exception
                        // rather than the wrapper around it.
                        if (ex.InnerException != null)
                            ex = ex.InnerException;

                        ContextException(ex, p.CollectorID);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ContextException(ex, null);
            }
        }

        public HttpClient CreateNewHttpClient()
        {
            if (PlatformHttpClientFactory != null)
                return PlatformHttpClientFactory();

            return new HttpClient();
        }

        /// <summary>
        /// Runs every posted callback in order on one long-running thread, which keeps all
        /// continuations on a single thread.
        /// </summary>
        class SingleThreadSynchronizationContext : SynchronizationContext, IDisposable
        {
            BlockingCollection<Tuple<SendOrPostCallback,object>> _queue =
              new BlockingCollection<Tuple<SendOrPostCallback,object>>();

            public SingleThreadSynchronizationContext()
            {
                Task.Factory.StartNew(ServiceQueue, TaskCreationOptions.LongRunning);
            }

            void ServiceQueue()
            {
                foreach(var workItem in _queue.GetConsumingEnumerable())
                    workItem.Item1(workItem.Item2);
            }

            // Post to the queue.
            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.TryAdd(new Tuple<SendOrPostCallback,object>(d,state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                // Send runs the callback on the caller's thread, not on the queue thread.
                base.Send(d, state);
            }

            public void Dispose()
            {
                _queue.CompleteAdding();
            }
        }
    }
}
