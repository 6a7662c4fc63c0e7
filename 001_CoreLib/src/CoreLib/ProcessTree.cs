/*
 * Holds a coupled view state for traces: an interaction mode, the oldest and most recent trace
 * times, a time graph window and a focus window, each window being a right edge plus a period.
 * Setters act only on a real change and then propagate it. A mode switch repositions the focus, a
 * new most recent time moves the focus or graph according to mode and live scrolling, and graph
 * changes are copied into the focus in Shell mode. Each group raises its own event, and
 * subscriptions use lock-free compare-exchange loops. OrderStub turns the focus window into a
 * localized range text, and DeployConfig clears the times without raising events.
 */
using System;
using System.Collections.Generic;
using MagHubClient;
using Newtonsoft.Json;
using LocalizationResources;
using MagHubShared;
using System.Threading;

namespace CoreLib
{
    public class ProcessTree
    {
        /// <summary>
        /// Only Docking and Shell have keywords here.
        /// </summary>
        private static Dictionary<PathOptions, string> ModeKeywords = new Dictionary<PathOptions, string>
        {
            { PathOptions.Docking, StreamEventArgs.HideDevice(1692) },
            { PathOptions.Shell, StreamEventArgs.HideDevice(1699) }
        };

        /// <summary>
        /// Labeling and Change have no entry, so asking for them throws KeyNotFoundException.
        /// </summary>
        public static string HideDevice(PathOptions mode) => ModeKeywords[mode];

        /// <summary>
        /// Case-insensitive substring search; Docking is tested first, so text containing both
        /// keywords yields Docking, and text containing neither yields null.
        /// </summary>
        public static PathOptions? JoinBookmark(string text)
        {
            if (text.IndexOf(ModeKeywords[PathOptions.Docking], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return PathOptions.Docking;
            }
            else if (text.IndexOf(ModeKeywords[PathOptions.Shell], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return PathOptions.Shell;
            }
            return null;
        }

        public enum PathOptions
        {
            Shell, Docking, Labeling, Change
        }

        private Action interactionModeChanged;
        /// <summary>
        /// Add and remove read the current delegate, build the combined or reduced one, and install
        /// it only if the field still holds that snapshot; otherwise they retry. Concurrent
        /// subscribers therefore do not overwrite each other without a lock. The other events use
        /// the same pattern.
        /// </summary>
        public event Action EnableEditor
        {
            add
            {
                Action oldHandler;
                Action currHandler = interactionModeChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Combine(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref interactionModeChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
            remove
            {
                Action oldHandler;
                Action currHandler = interactionModeChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Remove(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref interactionModeChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
        }

        private PathOptions interactionMode;
        /// <summary>
        /// True in Docking and Labeling, in Shell only while live scrolling, and never in Change.
        /// </summary>
        public bool InstantTraceGraphHostUpdates => InteractionMode == PathOptions.Docking || InteractionMode == PathOptions.Labeling || (InteractionMode == PathOptions.Shell && IsLiveScrolling);

        public PathOptions InteractionMode
        {
            get => interactionMode;
            set
            {
                // Runs on every assignment, even of the same mode. While the current mode is
                // Change or Labeling, the focus period is saved so that entering Labeling or
                // Change later restores it.
                if (interactionMode == PathOptions.Change || interactionMode == PathOptions.Labeling)
                {
                    DefaultFocusPeriod = FocusPeriod;
                }
                // Reassigning the current mode changes nothing further and raises no mode event.
                if (interactionMode != value)
                {
                    interactionMode = value;
                    if (value == PathOptions.Shell)
                    {
                        FollowTimeGraph();
                    }
                    else if (value == PathOptions.Docking)
                    {
                        ShowAllTraces();
                    }
                    else if (value == PathOptions.Labeling)
                    {
                        // Labeling pins the focus right edge to the newest trace and restores the
                        // saved period.
                        FocusRightTime = MostRecentTrace;
                        if (value != PathOptions.Change)
                        {
                            FocusPeriod = DefaultFocusPeriod;
                        }
                    }
                    else if (value == PathOptions.Change)
                    {
                        if (value != PathOptions.Labeling)
                        {
                            FocusPeriod = DefaultFocusPeriod;
                        }
                    }

                    // Raised after the focus has been adjusted, so handlers read the new focus;
                    // focusChanged has already fired by then.
                    interactionModeChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Writes the backing fields directly so that focusChanged fires once for both edges
        /// instead of once per setter.
        /// </summary>
        private void FollowTimeGraph()
        {
            if (FocusPeriod != TimeGraphPeriod || FocusRightTime != TimeGraphRightTime)
            {
                focusPeriod = TimeGraphPeriod;
                focusRightTime = TimeGraphRightTime;
                focusChanged?.Invoke();
            }
        }

        /// <summary>
        /// The focus is fitted to span all traces; for example, oldest 10:00 and most recent 10:45
        /// give right edge 10:45 and period 45 minutes, so FocusLeftTime is 10:00.
        /// </summary>
        private void ShowAllTraces()
        {
            if (FocusRightTime != MostRecentTrace || FocusLeftTime != OldestTrace)
            {
                focusRightTime = MostRecentTrace;
                focusPeriod = MostRecentTrace - OldestTrace;
                focusChanged?.Invoke();
            }
        }

        private Action mostRecentTraceChanged;
        public event Action ExtractEditor
        {
            add
            {
                Action oldHandler;
                Action currHandler = mostRecentTraceChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Combine(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref mostRecentTraceChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
            remove
            {
                Action oldHandler;
                Action currHandler = mostRecentTraceChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Remove(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref mostRecentTraceChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
        }
        private DateTime mostRecentTrace;
        public DateTime MostRecentTrace
        {
            get => mostRecentTrace;
            set
            {
                // Labeling tracks the new right edge and Docking refits the full range. Live
                // scrolling pushes the graph right edge, which in Shell mode cascades into
                // FocusRightTime. The trace event fires last.
                if (mostRecentTrace != value)
                {
                    mostRecentTrace = value;
                    if (InteractionMode == PathOptions.Labeling)
                    {
                        FocusRightTime = value;
                    }
                    else if (InteractionMode == PathOptions.Docking)
                    {
                        ShowAllTraces();
                    }

                    if (IsLiveScrolling)
                    {
                        TimeGraphRightTime = value;
                    }
                    mostRecentTraceChanged?.Invoke();
                }
            }
        }

        private DateTime oldestTrace;
        public DateTime OldestTrace
        {
            get => oldestTrace;
            set
            {
                // Raises no event and does not refit the focus; Docking picks up a new oldest time
                // only at the next ShowAllTraces call.
                oldestTrace = value;
            }
        }
        private Action liveScrollingChanged;
        public event Action OrderXmlFile
        {
            add
            {
                Action oldHandler;
                Action currHandler = liveScrollingChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Combine(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref liveScrollingChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
            remove
            {
                Action oldHandler;
                Action currHandler = liveScrollingChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Remove(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref liveScrollingChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
        }

        private bool isLiveScrolling;
        public bool IsLiveScrolling
        {
            get => isLiveScrolling;
            set
            {
                if (isLiveScrolling != value)
                {
                    isLiveScrolling = value;
                    // Switching live scrolling on snaps the focus to the newest trace in Labeling
                    // and Shell; switching it off leaves the focus where it is.
                    if (IsLiveScrolling)
                    {
                        if (InteractionMode == PathOptions.Labeling || InteractionMode == PathOptions.Shell)
                        {
                            FocusRightTime = MostRecentTrace;
                        }
                    }
                    liveScrollingChanged?.Invoke();
                }
            }
        }

        private Action timeGraphChanged;
        public event Action HideProcess
        {
            add
            {
                Action oldHandler;
                Action currHandler = timeGraphChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Combine(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref timeGraphChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
            remove
            {
                Action oldHandler;
                Action currHandler = timeGraphChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Remove(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref timeGraphChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
        }

        private DateTime timeGraphRightTime;
        public DateTime TimeGraphRightTime
        {
            get => timeGraphRightTime;
            set
            {
                // In Shell mode the focus mirrors the graph edge, so focusChanged fires before
                // timeGraphChanged.
                if (timeGraphRightTime != value)
                {
                    timeGraphRightTime = value;
                    if (InteractionMode == PathOptions.Shell)
                    {
                        FocusRightTime = value;
                    }
                    timeGraphChanged?.Invoke();
                }
            }
        }
        private TimeSpan timeGraphPeriod;
        public TimeSpan TimeGraphPeriod
        {
            get => timeGraphPeriod;
            set
            {
                if (timeGraphPeriod != value)
                {
                    timeGraphPeriod = value;
                    // Same mirroring for the period in Shell mode.
                    if (InteractionMode == PathOptions.Shell)
                    {
                        FocusPeriod = value;
                    }
                    timeGraphChanged?.Invoke();
                }
            }
        }
        /// <summary>
        /// MinValue marks an unset graph; checking it first avoids subtracting a period from
        /// DateTime.MinValue, which would throw ArgumentOutOfRangeException.
        /// </summary>
        public DateTime TimeGraphLeftTime => TimeGraphRightTime != DateTime.MinValue ? TimeGraphRightTime - TimeGraphPeriod : DateTime.MinValue;


        private Action focusChanged;
        public event Action CopyPage
        {
            add
            {
                Action oldHandler;
                Action currHandler = focusChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Combine(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref focusChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
            remove
            {
                Action oldHandler;
                Action currHandler = focusChanged;
                do
                {
                    oldHandler = currHandler;
                    Action newHandler = (Action)Delegate.Remove(oldHandler, value);
                    currHandler = Interlocked.CompareExchange(ref focusChanged, newHandler, oldHandler);
                } while (currHandler != oldHandler);
            }
        }
        private DateTime focusRightTime;
        public DateTime FocusRightTime
        {
            get => focusRightTime;
            set
            {
                if (focusRightTime != value)
                {
                    focusRightTime = value;
                    focusChanged?.Invoke();
                }
            }
        }
        private TimeSpan defaultFocusPeriod;
        /// <summary>
        /// Raises no event; the value is read only when entering Labeling or Change.
        /// </summary>
        public TimeSpan DefaultFocusPeriod
        {
            get => defaultFocusPeriod;
            set
            {
                defaultFocusPeriod = value;
            }
        }
        private TimeSpan focusPeriod;
        public TimeSpan FocusPeriod
        {
            get => focusPeriod;
            set
            {
                if (focusPeriod != value)
                {
                    focusPeriod = value;
                    focusChanged?.Invoke();
                }
            }
        }
        /// <summary>
        /// MinValue marks an unset focus and is returned instead of subtracting below
        /// DateTime.MinValue.
        /// </summary>
        public DateTime FocusLeftTime => FocusRightTime != DateTime.MinValue ? FocusRightTime - FocusPeriod : DateTime.MinValue;

        /// <summary>
        /// Text is produced only when both focus edges are real times rather than MinValue or
        /// MaxValue; otherwise the result is empty.
        /// </summary>
        public string OrderStub(DateTime since)
        {
            if (FocusLeftTime != DateTime.MinValue && FocusLeftTime != DateTime.MaxValue && FocusRightTime != DateTime.MinValue && FocusRightTime != DateTime.MaxValue)
            {
                // The start is `since` when it is set and earlier than the focus left edge. For
                // example, focus 09:00–09:30 with since 08:00 starts at 08:00, and the 90-minute
                // span makes spansMoreThanHour true.
                DateTime mFocusEndTime = since != DateTime.MinValue && since < FocusLeftTime
                    ? since.ToLocalTime()
                    : FocusLeftTime.ToLocalTime();
                DateTime mMaxTime = FocusRightTime.ToLocalTime();

                bool spansMoreThanHour = mMaxTime - mFocusEndTime > TimeSpan.FromHours(1);
                // Each endpoint is formatted with two flags: whether it lies more than a day
                // before now, and whether the whole range exceeds an hour.
                return string.Format(StreamEventArgs.HideDevice(1659), EditorEventArgs.UnregisterServer(mFocusEndTime, DateTime.Now - mFocusEndTime > TimeSpan.FromDays(1), spansMoreThanHour), EditorEventArgs.UnregisterServer(mMaxTime, DateTime.Now - mMaxTime > TimeSpan.FromDays(1), spansMoreThanHour));
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the backing fields directly, so no events fire; periods, mode and live scrolling
        /// are kept. Afterwards FocusLeftTime is MinValue and OrderStub returns an empty string.
        /// </summary>
        public void DeployConfig()
        {
            timeGraphRightTime = DateTime.MinValue;
            focusRightTime = DateTime.MinValue;
            mostRecentTrace = DateTime.MinValue;
            oldestTrace = DateTime.MinValue;
        }
    }
}
