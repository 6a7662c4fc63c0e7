/*
 * Plain event-argument classes for session, collector, host and comment changes, each with an
 * empty public constructor and settable auto-properties that implement a matching interface, so
 * callers fill them by assigning properties after construction.
 */
using System;
using Remoting;
using Seldevel.Persistence;
using Seldevel.Model;
using Seldevel.Controller;
using System.Net;

namespace Seldevel.Controller
{
    [ConstructClass(ConstructType.RemotableForm)]
    public class SessionPersistenceModeChangedEventArgs : ISessionPersistenceModeChangedEventArgs
    {
        public SessionPersistenceModeChangedEventArgs()
        {
        }

        #region ISessionPersistenceModeChangedEventArgs Members

        /// <summary>
        /// Both modes are stored exactly as assigned; nothing here checks that OldMode differs from
        /// NewMode.
        /// </summary>
        public SessionPersistenceMode OldMode { get; set; }
        public SessionPersistenceMode NewMode { get; set; }
        #endregion
    }

    [ConstructClass(ConstructType.RemotableForm)]
    public class SessionDynamicDnsModeChangedEventArgs : ISessionDynamicDnsModeChangedEventArgs
    {
        public SessionDynamicDnsModeChangedEventArgs()
        {
        }

        #region ISessionDynamicDnsModeChangedEventArgs Members

        /// <summary>
        /// As with the persistence-mode arguments, equal old and new modes are accepted without
        /// complaint.
        /// </summary>
        public DynamicDnsMode OldMode { get; set; }
        public DynamicDnsMode NewMode { get; set; }
        #endregion
    }

    [ConstructClass(ConstructType.RemotableForm)]
    public class CollectorStatusEventArgs : ICollectorStatusEventArgs
    {
        public CollectorStatusEventArgs()
        {
        }

        #region ICollectorStatusEventArgs Members

        public string CollectorID { get; set; }
        /// <summary>
        /// Action and NewStatus are set independently, so nothing keeps one value consistent with
        /// the other.
        /// </summary>
        public CollectorAction Action { get; set; }
        public CollectorStatus NewStatus { get; set; }

        /// <summary>
        /// Stays false unless a caller assigns it.
        /// </summary>
        public bool FirstTimeStarted { get; set; }
        #endregion
    }

    [ConstructClass(ConstructType.RemotableForm)]
    public class TargetHostChangedArgs : ITargetHostChangedArgs
    {
        public TargetHostChangedArgs()
        {
        }

        #region ITargetHostChangedArgs Members

        public string CollectorID { get; set; }
        public int HostID { get; set; }

        /// <summary>
        /// Null until assigned; nothing requires it to be set together with HostID or CollectorID.
        /// </summary>
        public IPAddress IPAddress { get; set; }
        #endregion
    }

    [ConstructClass(ConstructType.RemotableForm)]
    public class CommentChangedArgs : ICommentChangeArgs
    {
        public CommentChangedArgs()
        {
        }

        #region ICommentChangeArgs Members

        /// <summary>
        /// Holds whatever reference is assigned, including null.
        /// </summary>
        public IComment Comment { get; set; }

        public CommentAction Action { get; set; }
        #endregion
    }

    [ConstructClass(ConstructType.RemotableForm)]
    public class HostHasAlertChangedArgs : IHostHasAlertChangedArgs
    {
        public HostHasAlertChangedArgs()
        {
        }

        #region IHostHasAlertChangedArgs Members

        /// <summary>
        /// Not range-checked, and HasAlert is false unless set.
        /// </summary>
        public int HostID { get; set; }
        public bool HasAlert { get; set; }
        #endregion
    }
}
