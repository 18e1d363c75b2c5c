/*
 * Logs messages without blocking the caller: Write adds to a thread-safe queue, and one background
 * task takes each message and appends it to a file named for the current day. Dispose cancels that
 * task, waits up to a second for it, then releases the token source and the queue. Messages still
 * queued when cancellation starts are not written.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace Exerciser_for_Hardware
{
  class Logger : IDisposable
  {
    private BlockingCollection<string> Buffer { get; set; }
    private CancellationTokenSource CancellationTokenSrc { get; set; }
    private Task LogTask { get; set; }
    readonly object _logWriteLock = new object();

    public Logger()
    {
      this.Buffer = new BlockingCollection<string>();
      this.CancellationTokenSrc = new CancellationTokenSource();

      var cancellationToken = this.CancellationTokenSrc.Token;

      this.LogTask = Task.Run(() =>
      {
        this.LogWriteTask(cancellationToken);
      }, cancellationToken);
    }

    public void Write(string message)
    {
      lock (_logWriteLock)
      {
        this.Buffer.Add(message);
      }
    }

    void LogWriteTask(CancellationToken cancellationToken)
    {
      while (!cancellationToken.IsCancellationRequested)
      {
        string contentToWrite;

        try
        {
          // Blocks until a message arrives; cancellation interrupts the wait by throwing, which
          // ends the loop.
          contentToWrite = this.Buffer.Take(cancellationToken);
        }
        catch (OperationCanceledException)
        {
          break;
        }

        try
        {
          // The date is read for each message, so output switches to a new file after midnight;
          // each entry is followed by a blank line.
          File.AppendAllText($"LOG_{DateTime.Now.ToString("yyMMdd")}.txt", (contentToWrite + Environment.NewLine + Environment.NewLine), Encoding.ASCII);
        }
        catch
        {

        }
      }

    }

    public void Dispose()
    {
      if (this.CancellationTokenSrc != null) { this.CancellationTokenSrc.Cancel(); }
      if (this.LogTask != null)
      {
        try { this.LogTask.Wait(1000); } catch { }
        try { this.LogTask.Dispose(); } catch { }
      }
      if (this.CancellationTokenSrc != null) { try { this.CancellationTokenSrc.Dispose(); } catch { } }
      if (this.Buffer != null) { this.Buffer.Dispose(); }
    }
  }
}
