using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// AsyncAutoResetEvent is an event-signaling mechanism that reset automatically after releasing a task that is waiting.
    /// If the event is in signaled state then the next caller of WaitAsync never waits and reset the singaled state.
    /// </summary>
    public class AsyncAutoResetEvent
    {
        // ===============================================
        //	   MEMBERS
        // ===============================================
                 private bool   SignaledState { get; set; } = false;
        /// <summary>
        /// Read under the queue lock, like every other access to SignaledState.
        /// </summary>
        public   bool   IsSignaled 
        {
            get
            { 
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_waitingTaskHandles, ref lockTaken);
                    return SignaledState;
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(_waitingTaskHandles);
                }
            }
        }
        private        string ObjectName   { get; set; }
        private        Logger Log { get; set; }

        /// <summary>
        /// The queue doubles as the lock object for all state in this class. Waiters are released
        /// in arrival order.
        /// </summary>
        private readonly Queue<TaskCompletionSource<bool>> _waitingTaskHandles = new Queue<TaskCompletionSource<bool>>();
        /// <summary>
        /// One shared, already completed task is returned to every caller that consumes a pending
        /// signal.
        /// </summary>
        private static readonly Task CompletedTask = Task.FromResult(true);
        
        // ===============================================
        //	 CONSTRUTOR, DE-CONSTRUCTOR
        // ===============================================
        public AsyncAutoResetEvent(string objectName = "AsyncAutoResetEvent", Logger log = null)
        {
            Log = log ?? Logger.ToVoid;
            ObjectName = objectName;
            Log.WriteTrace($"{ObjectName}.WaitAsync. Ctor.", Logger.RecordType.Trace);

        }

        // ===============================================
        //	   PUBLIC 
        // ===============================================
        /// <summary>
        /// Add a task to the queue and wait for task to set or return th Task.CompletedTask if the singal state is true.
        /// </summary>
        public Task WaitAsync()
        {
            TaskCompletionSource<bool> task;
            lock (_waitingTaskHandles)
            {
                // A pending signal is consumed by exactly one caller, and the next caller waits.
                if (SignaledState)
                {
                    SignaledState = false;
                    return CompletedTask;
                }

                task = new TaskCompletionSource<bool>();
                _waitingTaskHandles.Enqueue(task);
            }

            return task.Task;
        }

        /// <summary>
        /// Release only one waiting task or set the singaled state to true if no task is waiting.
        /// </summary>
        public void Set()
        {
            TaskCompletionSource<bool> toRelease = null;

            lock (_waitingTaskHandles)
            {
                // Signals do not accumulate. Three Set calls with no waiter leave one signal, so
                // only one later WaitAsync returns at once.
                if (_waitingTaskHandles.Count > 0)
                {
                    toRelease = _waitingTaskHandles.Dequeue();
                }
                else if (!SignaledState)
                {
                    SignaledState = true;
                }
            }

            // Completed outside the lock, because continuations of a plain TaskCompletionSource
            // may run inline inside SetResult and must not run while the lock is held.
            toRelease?.SetResult(true);
        }

        /// <summary>
        /// This is only a snapshot, since a waiter may be queued or released right after it is
        /// read.
        /// </summary>
        public bool IsWaiting { get { lock (_waitingTaskHandles) return _waitingTaskHandles.Count > 0; } }

        /// <summary>
        /// Clear the singal state
        /// </summary>
        public void Reset()
        {
            // Queued waiters stay queued, and only a pending signal is dropped.
            lock (_waitingTaskHandles)
                SignaledState = false;
        }
    }
}
