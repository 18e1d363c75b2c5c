using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Encapsulates a callback and also the tasks spawned by invoking it. Useful for unit tests to figure out if and when callbacks have been
    /// executed.
    /// </summary>
    /// <typeparam name="T">Parameter type of the callback.</typeparam>
    public class CallbackAsTask<T> : IDisposable
    {
        /// <summary>
        /// Underlying callback.
        /// </summary>
        private Action<T> Callback { get; set; }

        /// <summary>
        /// Tasks spawned by invoking the callback.
        /// </summary>
        private ConcurrentBag<Task> CallbackTasks { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="callback">Underlying callback.</param>
        public CallbackAsTask(Action<T> callback)
        {
            Callback = callback;
            // The bag lets Invoke be called from several threads. Wait and Dispose enumerate a
            // snapshot, so tasks added afterwards are not seen.
            CallbackTasks = new ConcurrentBag<Task>();
        }

        /// <summary>
        /// Task-wrapper of <see cref="Callback"/>.
        /// </summary>
        /// <param name="message">Parameter to the callback.</param>
        public void Invoke(T message)
        {
            // With no callback, nothing is recorded, so Wait returns true at once.
            if (Callback == null)
            {
                return;
            }

            // The callback runs on the thread pool, so Invoke returns at once. An exception thrown
            // by the callback stays in the task and is not raised to the caller.
            var callbackTask = Task.Run(() => { Callback(message); });
            CallbackTasks.Add(callbackTask);
        }

        /// <summary>
        /// Waits for all tasks in <see cref="CallbackTasks"/> to complete.
        /// </summary>
        /// <param name="timeout">Timeout.</param>
        /// <returns>True, if all tasks have successfully completed. False otherwise.</returns>
        public bool Wait(int timeout = -1)
        {
            foreach (var callbackTask in CallbackTasks)
            {
                if (callbackTask.IsCompleted || callbackTask.IsFaulted || callbackTask.IsCanceled)
                {
                    continue;
                }

                // The timeout applies to each pending task separately, so the total wait can
                // exceed it. The default -1 waits indefinitely.
                if (!callbackTask.Wait(timeout))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Disposes all spawned tasks.
        /// </summary>
        public void Dispose()
        {
            foreach (var callbackTask in CallbackTasks)
            {
                // Task.Dispose throws on an unfinished task, so only finished tasks are disposed.
                if (callbackTask.IsCompleted || callbackTask.IsCanceled || callbackTask.IsFaulted)
                {
                    callbackTask.Dispose();
                }
            }
        }
    }
}
