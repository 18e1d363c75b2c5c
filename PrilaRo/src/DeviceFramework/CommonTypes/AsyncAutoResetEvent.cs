using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrilaRo.DeviceFramework.CommonTypes
{
	/// <summary>
	/// Each Set releases one waiter, in arrival order. With no one waiting it latches a single
	/// signal for the next WaitAsync, so repeated Sets collapse into one.
	/// </summary>
	public class AsyncAutoResetEvent
	{
        // Indicates whether the object is signaled or not.
		private bool SignaledState { get; set; }

        // Indicates whether the object is signaled or not.
        public bool IsSignaled 
        { 
            get
            {
                lock (_waitingTaskHandles)
                {
                    return SignaledState;
                }
            }
        }

        private string ObjectName { get; set; }
        private Logger Log { get; set; }

		/// <summary>
		/// One shared completed task serves every wait that finds the signal already set.
		/// </summary>
		private static readonly Task CompletedTask = Task.FromResult(true);
		private readonly Queue<TaskCompletionSource<bool>> _waitingTaskHandles = new Queue<TaskCompletionSource<bool>>();

        public AsyncAutoResetEvent(string objectName = "AsyncAutoResetEvent", Logger log = null)
        {
            this.Log = log == null ? Logger.ToVoid : log;
            this.ObjectName = objectName;
        }

        /// <summary>
        /// If the object is in the signaled state, the call is returned immediately and the state is reset.
        /// Otherwise, the launching thread is suspended until the event is signaled.
        /// </summary>
        public Task WaitAsync()
        {
			lock (_waitingTaskHandles)
			{
				// Return the immediate result if in signaled state
				if (SignaledState)
				{
					SignaledState = false;
					return CompletedTask;
				}

				// Create and add a new source on the task completion.
				var tcs = new TaskCompletionSource<bool>();
				_waitingTaskHandles.Enqueue(tcs);

				return tcs.Task;
			}
        }

		/// <summary>
		/// Sets the object in the signaled state. If there are any pending operation, they are launched.
		/// </summary>
		public void Set()
		{
			TaskCompletionSource<bool> toRelease = null;
			lock (_waitingTaskHandles)
			{
				if (_waitingTaskHandles.Count > 0)
				{
					toRelease = _waitingTaskHandles.Dequeue();
				}
				else if (!SignaledState)
				{
					SignaledState = true;
				}
			}

			// Release the pending task
			if (toRelease != null)
			{
				// Completed outside the lock so that continuations running inline never execute
				// while the lock is held.
				toRelease.SetResult(true);
			}
		}

        /// <summary>
        /// Returns true if there is at least 1 pending operation.
        /// </summary>
        public bool IsWaiting 
        {
            get
            {
                lock (_waitingTaskHandles)
                {
                    return _waitingTaskHandles.Count > 0;
                }
            }
        }

		/// <summary>
		/// Resets the object state to non-signaled.
		/// </summary>
		public void Reset()
		{
			lock (_waitingTaskHandles)
			{
				// Only a latched signal is cleared; queued waiters stay pending.
				SignaledState = false;
			}
		}
	}
}
