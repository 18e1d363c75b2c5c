using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;

namespace DeviceFramework.CommandProcessing
{
    /// <summary>
    /// Sends the queued commands to the device one at a time through the command protocol (which
    /// frames them, waits for the device's ACK and times out), and matches each message the
    /// protocol hands back to the command's response templates through the parser. A matched
    /// response is added to the command, which is then finalized Completed unless its
    /// ResponseReceived handler finalized it; a message that matches no response template but an
    /// unsolicited one is raised as UnsolicitedMessage, in the order received.
    /// </summary>
    public class CommandQueue : ICommandQueue, IDisposable
    {
        private readonly object _lock = new object();
        private readonly LinkedList<ICommand> _queue = new LinkedList<ICommand>();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly Thread _worker;
        private ICommand _current;
        private bool _isCancelling;
        private bool _isDisposed;
        private Task _unsolicitedDispatch = Task.FromResult(0);

        /// <summary>
        /// How long a command waits for the protocol to finish with the one before.
        /// </summary>
        private const int ReadyForCommandTimeout = 30000;

        /// <summary>
        /// How long CancelBegin waits for each command of a cancellation sequence.
        /// </summary>
        private const int CancellationCommandTimeout = 30000;

        private Logger Log { get; set; }
        private ICommandProtocol Protocol { get; set; }
        private IDeviceProtocolParser Parser { get; set; }

        public event ResponseMessageHandler UnsolicitedMessage;

        public CommandQueue(ICommandProtocol protocol, IDeviceProtocolParser parser, Logger log = null)
        {
            Log = log ?? Logger.ToVoid;
            Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
            Parser = parser ?? throw new ArgumentNullException(nameof(parser));
            Protocol.EvaluateResponse += OnEvaluateResponse;
            _worker = new Thread(SendQueuedCommands) { IsBackground = true, Name = "CommandQueue" };
            _worker.Start();
        }

        public bool IsCommandInProcess
        {
            get
            {
                lock (_lock)
                    return _current != null || _queue.Count != 0;
            }
        }

        /// <summary>
        /// Queues the command. With insteadOfCurrent it goes first, and the command in process (if
        /// any) is finalized Cancelled. While a cancellation runs, a new command is finalized
        /// Cancelled at once.
        /// </summary>
        public void ProcessCommand(ICommand command, bool insteadOfCurrent = false)
        {
            ICommand replaced = null;
            lock (_lock)
            {
                if (_isCancelling)
                {
                    Log.WriteTrace($"CommandQueue.ProcessCommand: Cancellation in progress, command '{command.Name}' cancelled.");
                    command.SetFinalized(CommandStatusType.Cancelled, "The command queue is cancelling.");
                    return;
                }
                Log.WriteTrace($"CommandQueue.ProcessCommand: Queuing command '{command.Name}', insteadOfCurrent: {insteadOfCurrent}.");
                if (insteadOfCurrent)
                {
                    replaced = _current;
                    _queue.AddFirst(command);
                }
                else
                    _queue.AddLast(command);
            }
            replaced?.SetFinalized(CommandStatusType.Cancelled, $"Replaced by the command '{command.Name}'.");
            _wake.Set();
        }

        /// <summary>
        /// Starts a cancellation: the queued commands are finalized Cancelled; the command in
        /// process is finalized Cancelled and its cancellation sequence, if it has one, is sent to
        /// the device. Until CancelEnd, new commands are cancelled at once. Returns the first
        /// cancellation command's result that is not Completed, else Completed.
        /// </summary>
        public ResultType CancelBegin()
        {
            List<ICommand> queued;
            ICommand current;
            lock (_lock)
            {
                _isCancelling = true;
                queued = _queue.ToList();
                _queue.Clear();
                current = _current;
            }
            Log.Write($"CommandQueue.CancelBegin: Cancelling {queued.Count} queued command(s){(current != null ? $" and the command '{current.Name}' in process" : "")}.", Logger.RecordType.Information);
            foreach (var command in queued)
                command.SetFinalized(CommandStatusType.Cancelled, "Cancelled before it was sent.");
            if (current == null)
                return ResultType.Completed;

            current.SetFinalized(CommandStatusType.Cancelled, "Cancelled.");
            foreach (var cancelCommand in current.CancellationSequence ?? Enumerable.Empty<ICommand>())
            {
                var finalized = new ManualResetEventSlim(false);
                cancelCommand.Finalized += (s, e) => finalized.Set();
                lock (_lock)
                    _current = cancelCommand;
                Send(cancelCommand);
                if (!finalized.Wait(CancellationCommandTimeout))
                    cancelCommand.SetFinalized(CommandStatusType.NoResponse, "No answer to the cancellation command.");
                if (cancelCommand.Result.IsNotCompleted)
                {
                    Log.Write($"CommandQueue.CancelBegin: Error. Cancellation command '{cancelCommand.Name}' failed. {cancelCommand.Result}", Logger.RecordType.Error);
                    return cancelCommand.Result;
                }
            }
            return ResultType.Completed;
        }

        /// <summary>
        /// Ends the cancellation: a command still in process is finalized Cancelled with the
        /// locale's text and dropped from the protocol, and the queue takes commands again.
        /// </summary>
        public void CancelEnd(Locale locale)
        {
            ICommand current;
            lock (_lock)
                current = _current;
            if (current != null && !current.IsFinalized)
                current.SetFinalized(CommandStatusType.Cancelled, (locale ?? Locale.Default()).TransactionCancelled);
            lock (_lock)
                _isCancelling = false;
            Log.WriteTrace("CommandQueue.CancelEnd: Cancellation finished.");
            _wake.Set();
        }

        private void SendQueuedCommands()
        {
            while (true)
            {
                _wake.WaitOne(100);
                ICommand next;
                lock (_lock)
                {
                    if (_isDisposed) return;
                    if (_current != null || _isCancelling || _queue.Count == 0) continue;
                    next = _queue.First.Value;
                    _queue.RemoveFirst();
                    _current = next;
                }
                Send(next);
            }
        }

        private void Send(ICommand command)
        {
            command.Finalized += OnCommandFinalized;
            if (command.IsFinalized)
            {
                OnCommandFinalized(command, EventArgs.Empty);
                return;
            }
            if (!Protocol.ReadyForCommand.WaitOne(ReadyForCommandTimeout))
            {
                command.SetFinalized(CommandStatusType.InternalFailure, "The protocol has not finished with the previous command.");
                return;
            }
            try
            {
                Log.WriteTrace($"CommandQueue.Send: Sending command '{command.Name}'.");
                Protocol.SendCommand(command);
            }
            catch (Exception e)
            {
                Log.Write($"CommandQueue.Send: Error. Sending the command '{command.Name}' failed. {e.Message}", Logger.RecordType.Error);
                command.SetFinalized(CommandStatusType.InternalFailure, e.Message);
            }
        }

        /// <summary>
        /// A finalized command leaves the queue; when the protocol still holds it (it was finalized
        /// from outside, by a cancel or a caller's timeout), the protocol is reset.
        /// </summary>
        private void OnCommandFinalized(object sender, EventArgs e)
        {
            var command = (ICommand)sender;
            command.Finalized -= OnCommandFinalized;
            lock (_lock)
                if (_current != command) return;
            // Reset runs outside the queue's lock: the protocol finalizes commands under its own.
            if (!Protocol.ReadyForCommand.WaitOne(0))
                Protocol.Reset();
            lock (_lock)
                if (_current == command) _current = null;
            _wake.Set();
        }

        private void OnEvaluateResponse(object sender, EvaluateResponseEventArgs e)
        {
            var command = e.Command;
            if (command == null)
            {
                if (!TryDispatchUnsolicited(e.Response, true))
                    Protocol.OnResponseRejected(true);
                return;
            }

            ParsingResults result;
            try
            {
                result = Parser.TryParse(command, e.Response);
            }
            catch (Exception ex)
            {
                result = ParsingResults.Failed(ex.Message);
            }

            if (result.IsComplete)
            {
                Protocol.OnResponseAccepted(true);
                command.AddResponse(result.Data);
                if (!command.IsFinalized)
                    command.SetFinalized(CommandStatusType.Completed);
                return;
            }
            if (result.Code == ParsingResult.Incomplete)
            {
                Protocol.OnResponseAccepted(false);
                return;
            }
            if (TryDispatchUnsolicited(e.Response, false))
                return;

            Log.Write($"CommandQueue.OnEvaluateResponse: Error. The response to '{command.Name}' does not match its templates. {result.ErrorMessage}", Logger.RecordType.Error);
            Protocol.OnResponseRejected(true);
            command.SetFinalized(CommandStatusType.InvalidResponse, result.ErrorMessage);
        }

        /// <summary>
        /// Parses the message by the unsolicited templates; a match is acknowledged and raised.
        /// </summary>
        private bool TryDispatchUnsolicited(object response, bool isFinal)
        {
            var binaryParser = Parser as BinaryProtocolParser;
            if (binaryParser == null) return false;
            var result = binaryParser.TryParse(response);
            if (!result.IsComplete) return false;

            Protocol.OnResponseAccepted(isFinal);
            var args = new ResponseMessageEventArgs(result.Data);
            lock (_lock)
                _unsolicitedDispatch = _unsolicitedDispatch.ContinueWith(t =>
                {
                    try
                    {
                        UnsolicitedMessage?.Invoke(this, args);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("CommandQueue.UnsolicitedMessage: Error. A handler failed. " + ex.Message, Logger.RecordType.Error);
                    }
                });
            return true;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
            }
            Protocol.EvaluateResponse -= OnEvaluateResponse;
            _wake.Set();
            _worker.Join(1000);
        }
    }
}
