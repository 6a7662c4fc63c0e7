using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CoreLib
{
    /// <summary>
    /// The licence timers: runs each callback at its time, local or UTC (compared in UTC); a
    /// callback's exception goes to HideDevice.
    /// </summary>
    public class VectorProvider
    {
        private static readonly TimeSpan longestWait = TimeSpan.FromDays(30);
        private readonly Dictionary<Timer, (DateTime When, string Name)> timers = new Dictionary<Timer, (DateTime, string)>();

        public event Action<Exception> HideDevice;

        public void EnableEditor(DateTime when, Action callback, string name)
        {
            when = when.ToUniversalTime();
            Timer timer = null;
            timer = new Timer(_ =>
            {
                lock (timers)
                {
                    if (!timers.ContainsKey(timer))
                        return;
                    // A time beyond the longest wait is reached in several waits.
                    if (DateTime.UtcNow < when)
                    {
                        timer.Change(Wait(when), Timeout.InfiniteTimeSpan);
                        return;
                    }
                    timers.Remove(timer);
                }
                timer.Dispose();
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    HideDevice?.Invoke(e);
                }
            });
            lock (timers)
                timers[timer] = (when, name);
            timer.Change(Wait(when), Timeout.InfiniteTimeSpan);
        }

        private static TimeSpan Wait(DateTime when)
        {
            var wait = when - DateTime.UtcNow;
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait > longestWait ? longestWait : wait;
        }

        /// <summary>
        /// Cancels every pending callback.
        /// </summary>
        public void LoadPackage()
        {
            lock (timers)
            {
                foreach (var timer in timers.Keys)
                    timer.Dispose();
                timers.Clear();
            }
        }

        /// <summary>
        /// The pending callbacks, one a line: name and UTC time.
        /// </summary>
        public string ExtractEditor()
        {
            lock (timers)
                return string.Join(Environment.NewLine, timers.Values.OrderBy(t => t.When).Select(t => t.Name + " " + t.When.ToString("u")));
        }
    }
}
