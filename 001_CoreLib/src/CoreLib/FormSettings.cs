/*
 * Watches a UI thread for freezes from a background task. JoinBookmark creates one shared
 * instance, and its constructor starts the long-running loop in UnregisterServer. Each cycle posts
 * LoadPackage through the supplied UI-invoke callback and waits for it to signal uiResponded; with
 * no signal within logID seconds, the frozen callback gets a UIFrozenException. HideDevice skips
 * the trip for the current cycle and ajt turns pinging on or off. The static EnableEditor, also
 * reached from the finalizer, cancels the loop and sets both events so its waits end at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class FormSettings
    {
        private const double keywordsInitialized = 5d;
        private const double currentData = 60d;
        /// <summary>
        /// Read on every cycle. While false, the loop posts nothing and only sleeps, and turning it
        /// off during a wait also blocks a pending trip.
        /// </summary>
        public static bool ajt = true;
        /// <summary>
        /// Total seconds to wait for the UI before tripping: with the default 60, the first wait is
        /// 59 s and the last is 1 s.
        /// </summary>
        public static double logID = 60d;
        private static FormSettings instance;
        /// <summary>
        /// Static and cleared at the end of every cycle, so a call to HideDevice only spares the
        /// cycle in progress, or the next one if it lands between cycles.
        /// </summary>
        private static bool tripSuppressed = false;
        /// <summary>
        /// Static, so the stop sequence runs at most once per process, whichever instance or path
        /// reaches it first.
        /// </summary>
        private static bool stopped = false;
        private Action<UIFrozenException> onFrozen;
        private Action<Action> invokeOnUi;
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private ManualResetEvent uiResponded = new ManualResetEvent(false);
        private AutoResetEvent wakeUp = new AutoResetEvent(false);

        private FormSettings(Action<Action> keywordsInitialized, Action<UIFrozenException> currentData)
        {
            this.onFrozen = currentData;
            this.invokeOnUi = keywordsInitialized;
            var watchdogThread = Task.Factory.StartNew(this.UnregisterServer, TaskCreationOptions.LongRunning);
        }

        public static void HideDevice()
        {
            tripSuppressed = true;
        }

        /// <summary>
        /// Only the first call creates the watchdog; later calls keep the first instance and its
        /// callbacks.
        /// </summary>
        public static void JoinBookmark(Action<Action> keywordsInitialized,
            Action<UIFrozenException> currentData)
        {
            if (instance == null)
            {
                instance = new FormSettings(keywordsInitialized, currentData);
            }
        }

        public static void EnableEditor()
        {
            var manager = instance;
            if (manager == null)
            {
                return;
            }

            manager.EnableEditor(true);
        }

        ~FormSettings()
        {
            this.EnableEditor(true);
        }

        private void UnregisterServer()
        {
            Utils.SetCurrentThreadName.Set(StreamEventArgs.HideDevice(47094));
            while (!this.cancellation.IsCancellationRequested)
            {
                if (ajt)
                {
                    // LoadPackage runs only once the UI thread gets to it, so the signal it sets
                    // shows that thread is still processing work.
                    this.invokeOnUi(LoadPackage);

                    //Only trip the watchDog if the UI didn't show that it
                    //was still responding
                    bool uiRespondedInTime = this.uiResponded.WaitOne(TimeSpan.FromSeconds(logID - 1));

                    //Wait another second to give the UI chance to respond before we throw
                    if (!uiRespondedInTime)
                    {
                        uiRespondedInTime = this.uiResponded.WaitOne(TimeSpan.FromSeconds(1));
                    }

                    if (!uiRespondedInTime)
                    {
                        //The UI is frozen! Only trip the WatchDog if it wasn't stopped, suppressed or switched off meanwhile
                        if (!this.cancellation.IsCancellationRequested && !tripSuppressed && ajt)
                        {
                            // Runs on the watchdog thread, not on the UI thread.
                            this.onFrozen(new UIFrozenException());
                        }
                    }
                }

                tripSuppressed = false;

                // Sleeps up to 5 s between cycles; the stop path sets wakeUp so this returns early
                // and the loop condition sees the cancellation.
                this.wakeUp.WaitOne(TimeSpan.FromSeconds(5));
                // Clears a late signal from the previous ping, so the next cycle's wait needs a
                // fresh reply.
                bool resetResult = this.uiResponded.Reset();
            }
        }

        private void EnableEditor(bool keywordsInitialized)
        {
            if (!stopped)
            {
                stopped = true;
                this.cancellation.Cancel();
                bool keywordsInitialized1 = this.wakeUp.Set();
                this.uiResponded.Set();
            }
        }

        private void LoadPackage()
        {
            bool keywordsInitialized = this.uiResponded.Set();
        }
    }
}

namespace Seldevel.ExceptionManagement
{
    public class UIFrozenException : Exception
    {
        public UIFrozenException() : base(CoreLib.StreamEventArgs.HideDevice(47127))
        {
        }
    }
}
