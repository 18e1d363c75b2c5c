/*
 * Wraps a callback so that each Invoke logs the message first and then either runs the callback
 * inline or queues it on the thread pool. Wait blocks on queued tasks that have not finished, and
 * Dispose releases the finished ones. Tasks are kept in a concurrent bag, so Invoke may be called
 * from several threads.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace DeviceFramework.CommonTypes
{
  public class CallbackAsTask<T> : IDisposable
  {
    //---------------- props --------------------------------------
    private Action<T> WriteLog { get; set; }
    private Action<T> Callback { get; set; }
    private ConcurrentBag<Task> CallbackTasks { get; set; }
    private bool Synchronous { get; set; }

    public CallbackAsTask(Action<T> callback, Action<T> writeLog = null, bool synchronous = false)
    {
      WriteLog = writeLog;
      Callback = callback;
      CallbackTasks = new ConcurrentBag<Task>();
      Synchronous = synchronous;
    }

    public void Invoke(T message)
    {
      if (Callback == null) return;

      if (WriteLog != null) WriteLog.Invoke(message);

      // In asynchronous mode, an exception thrown by the callback stays on its task instead of
      // reaching the caller of Invoke.
      if (Synchronous)
        Callback.Invoke(message);
      else
        CallbackTasks.Add(Task.Run(() => Callback.Invoke(message)));
    }

    public bool Wait(int timeout = -1)
    {
      if (Synchronous) return true;

      foreach (var callbackTask in CallbackTasks)
      {
        if (callbackTask.IsCompleted) continue;
        if (callbackTask.IsFaulted) continue;
        if (callbackTask.IsCanceled) continue;
        // The timeout applies to each task in turn, so three pending tasks with a 100 ms timeout
        // can block for up to 300 ms in total.
        if (!callbackTask.Wait(timeout)) return false;
      }

      return true;
    }

    public void Dispose()
    {
      foreach (var callbackTask in CallbackTasks)
      {
        // Only tasks in a final state are disposed, because disposing a running task throws.
        if (callbackTask.IsCompleted || callbackTask.IsCanceled || callbackTask.IsFaulted)
          callbackTask.Dispose();
      }
    }
  }
}
