/*
 * Holds the shared state of a batch run and turns calls to its Fire methods into event
 * notifications. The shared state is a count, the running task, a cancellation source and the
 * latest status text. Each Fire method checks its event first, so nothing is raised when no
 * handler is attached.
 */
using Seldevel.Model;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
    public class AspectProvider : FunctionFactory
    {
		private int _count;
		private Task _batchTask;
		private string _lastStatusMessage;
		/// <summary>
		/// Created along with the provider; the CancelToken setter is private, so all callers share
		/// this one source.
		/// </summary>
		private CancellationTokenSource _cancelToken = new CancellationTokenSource();

		public AspectProvider()
        {
		}

        public Int32 Count 
        { 
            get 
            {
                return _count; 
            } 
            set 
            {
				_count = value; 
            } 
        }

        public Task BatchTask 
        { 
            get 
            {
                return _batchTask; 
            } 
            set 
            {
				_batchTask = value; 
            } 
        }

		public event ViewProvider StatusUpdated;

		public event DeploymentEditor BatchStarted;

		public event FunctionInfo BatchError;

		public event ToolboxEventArgs BatchFinished;

		public CancellationTokenSource CancelToken 
        { 
            get 
            {
                return _cancelToken; 
            } 
            private set 
            {
				_cancelToken = value; 
            } 
        }

        public String LastStatusMessage 
        { 
            get 
            {
                return _lastStatusMessage; 
            } 
            private set 
            {
				_lastStatusMessage = value; 
            } 
        }

		public void FireStatusUpdate(IProgressChangedEventArgs e)
		{
			// A null message leaves LastStatusMessage at its previous value, but StatusUpdated is
			// still raised with the arguments.
			if (e.StatusMessage != null)
			{
				this.LastStatusMessage = e.StatusMessage;
				DeploymentEditor batchStarted = this.BatchStarted;
				if (batchStarted != null)
                {
					batchStarted.Invoke(e.StatusMessage);
				}
			}

			if (this.StatusUpdated != null)
			{
				this.StatusUpdated(e);
			}
		}

		public void FireBatchStarted(String batchName)
		{
			// The event is copied to a local before the null check, so a handler removed on
			// another thread in between cannot cause a null invocation.
			DeploymentEditor batchStarted = this.BatchStarted;
			if (batchStarted == null)
			{
				return;
            }
			batchStarted.Invoke(batchName);
		}

		public void FireBatchError(String errorName, Exception ex)
		{
			FunctionInfo batchError = this.BatchError;
			if (batchError == null)
			{
				return;
            }
			batchError.Invoke(errorName, ex);
		}
	}
}
