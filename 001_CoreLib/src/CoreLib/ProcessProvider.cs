/*
 * Abstract base for a provider that exposes a process tree, column definitions, a drive group and
 * a poll period. Subclasses implement listing, filtering and timing. The base stores the ping
 * server and settings given to the constructor and relays engine failures to subscribers.
 */
using Seldevel.Controller;
using Seldevel.Settings;
using System;

namespace CoreLib
{

    public abstract class ProcessProvider : IDisposable
    {
        public ProcessProvider(IPingServer server, DisplaySettings uiSettings, GeneralSettings migrationsStore)
        {
            _pingServer = server;
            WorkingSetSource = new ProcessTree();
            // Live scrolling starts on, and because its setter is private only this class can
            // change it.
            IsLiveScrolling = true;
            DisplaySettings = uiSettings;
            GeneralSettings = migrationsStore;
        }

        public GeneralSettings GeneralSettings { get; set; }


        public DisplaySettings DisplaySettings;

        private bool _isLiveScrolling;
        public bool IsLiveScrolling
        {
            get { return _isLiveScrolling; }
            private set { _isLiveScrolling = value; }
        }

        public event PaneEventArgs EngineException;

        public abstract DiskContext DriveGroup { get; protected set; }

        public AssemblySettings ColDefs { get; protected set; }
        public AssemblySettings DefaultColDefs { get; protected set; }

        public readonly ProcessTree WorkingSetSource;

        protected IPingServer _pingServer;

        /// <summary>
        /// Lets subclasses report an exception; the exception is dropped silently when no
        /// EngineException handler is attached.
        /// </summary>
        protected void FireEngineException(Exception ex)
        {
            if (EngineException != null)
            {
                EngineException(ex);
            }
        }

        public abstract String ProcessTree();

        public abstract void RecurseTree(String filter);

        public abstract TimeSpan GetCurrentPollPeriod();

        public abstract void SetCurrentPollPeriod(TimeSpan pollPeriod);
        public virtual void Dispose()
        {
            
        }
    }
}
