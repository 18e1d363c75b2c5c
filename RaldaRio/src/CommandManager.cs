/*
 * Drives one RBA SDK instance through two worker threads. The constructor registers the log
 * handlers, gets the SDK instance, hooks DeviceCallback for messages the device starts, stores
 * itself under a two-digit instance id, builds the Connection and starts both threads. Requests go
 * into the request queue, and its thread sorts them by direction. Messages are only logged,
 * service requests run as long-running tasks, and FromService commands are passed straight on. The
 * rest are executed against the SDK under a lock, and if they have a synchronous response they are
 * re-queued as FromDevice. The response thread logs each command, with parameters masked, and
 * hands it to the command's own callback or else to the client callback. Stop cancels and joins
 * the request thread before the response thread. Dispose disconnects, unregisters, stops and then
 * releases the SDK and the connection.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TaldeTo;
using RaldaRio.Commands;

namespace RaldaRio
{
    /// <summary>
    /// Most read-only properties forward to _connection, so they are only meaningful while
    /// _connection is non-null, that is, before Dispose.
    /// </summary>
    public class CommandManager : IDisposable
    {
        #region Class Members

        /// <summary>
        /// Makes Dispose(bool) run its teardown once; later calls, including one from the
        /// finalizer, return at once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Set only after both threads are started, and cleared at the start of Stop.
        /// EnqueueRequest and EnqueueResponse check it, so anything queued before start or after
        /// Stop is dropped without an error.
        /// </summary>
        private bool _queuesStarted;
        /// <summary>
        /// Set once in the constructor from the calling assembly's name. When true, Execute does
        /// not throw on a failing ProcessMessage result.
        /// </summary>
        private bool _isIngenicoUpgrade;
        /// <summary>
        /// Lock shared by Execute and DeviceCallback. Building and sending one message and reading
        /// the parameters of a device-initiated message can therefore never interleave on the
        /// single SDK instance.
        /// </summary>
        private object _criticalSection;

        /// <summary>
        /// Cancelled by Stop. Its token is handed to the request thread, where Take throws
        /// OperationCanceledException and the thread begins draining.
        /// </summary>
        private CancellationTokenSource _requestCancellationTokenSource;
        /// <summary>
        /// Filled by EnqueueRequest and consumed only by the request thread. That single consumer
        /// is what lets the drain loop use Count before Take without blocking.
        /// </summary>
        private BlockingCollection<Command> _requestQueue;
        private Thread _requestQueueThread;

        /// <summary>
        /// Cancelled by Stop only after the request thread has been joined.
        /// </summary>
        private CancellationTokenSource _responseCancellationTokenSource;
        /// <summary>
        /// Filled by the request thread (FromService commands, synchronous responses, error
        /// reports) and by DeviceCallback; consumed only by the response thread.
        /// </summary>
        private BlockingCollection<Command> _responseQueue;
        private Thread _responseQueueThread;

        /// <summary>
        /// Wraps the client callback with false as its flag. It receives formatted traffic lines
        /// from Log and InvokeLogCallback and is also registered as the SDK trace handler.
        /// </summary>
        private Action<string> _clientLogCallback;
        /// <summary>
        /// Fallback used by the response thread when a command has no callback of its own; null
        /// means such commands are only logged.
        /// </summary>
        private Action<Command> _clientCallback;

        /// <summary>
        /// Cleared by Dispose after Stop has joined the request thread, so no Execute call is still
        /// using it.
        /// </summary>
        internal RBA_SDK.RBA_API.RBASDK _rba;
        /// <summary>
        /// Two-digit instance id, for example id 3 becomes "03". It is the key for
        /// SaveCommandManager and RemoveCommandManager and the "I=" prefix of each Log line.
        /// </summary>
        private string _rbaId;
        private string _rbaName;
        private Connection _connection;
        #endregion


        #region Properties

        public bool Connected
        {
            get { return _connection.Connected; }
        }

        public string ConnectedMessage
        {
            get { return _connection.ConnectedMessage; }
        }

        public Ingenico.RuntimeVersion RBAVersion
        {
            get { return _connection.RBAVersion; }
        }

        public Dictionary<string, string> DeviceHealthStats
        {
            get { return _connection.DeviceHealthStats; }
        }

        public Dictionary<string, string> DeviceCaracteristics
        {
            get { return _connection.DeviceCaracteristics; }
        }

        public Dictionary<string, string> DeviceCapabilities
        {
            get { return _connection.DeviceCapabilities; }
        }

        public Dictionary<string, Decimal> ClessCVMRequiredLimit
        {
            get { return _connection.ClessCVMRequiredLimit; }
        }

        public List<bool> DeviceEncryption
        {
            get { return _connection.DeviceEncryption; }
        }

        public List<KeyValuePair<int, string>> DeviceEncryptionKSN
        {
            get { return _connection.DeviceEncryptionKSN; }
        }

        /// <summary>
        /// Reads index 6 of DeviceEncryption, so that list must hold at least seven entries when
        /// this is read.
        /// </summary>
        public bool IsEncryptionOn
        {
            get { return _connection.DeviceEncryption[6]; } // OPERATION 6 : "Full Encryption ON"
        }

        public bool IsISC
        {
            get { return _connection.IsISC; }
        }

        public bool IsIPP
        {
            get { return _connection.IsIPP; }
        }

        public bool IsICM
        {
            get { return _connection.IsICM; }
        }

        public bool IsIUP
        {
            get { return _connection.IsIUP; }
        }

        public bool IsCombinedReader
        {
            get { return _connection.IsCombinedReader; }
        }

        /// <summary>
        /// Plain stored flag; nothing in this class reads it.
        /// </summary>
        public bool IsAttended { get; set; }

        /// <summary>
        /// True only while both worker threads exist and are alive. After Stop both fields are
        /// null, and after the response thread ends on an unexpected exception this also turns
        /// false.
        /// </summary>
        public bool IsRunning
        {
            get { return _requestQueueThread != null && _requestQueueThread.IsAlive && _responseQueueThread != null && _responseQueueThread.IsAlive; }
        }

        /// <summary>
        /// Passes true as the flag to the client callback, while _clientLogCallback passes false,
        /// so the client can tell plain status lines from formatted traffic lines.
        /// </summary>
        public Action<string> WriteLog { get; private set; }

        #endregion


        #region Constructor

        /// <summary>
        /// The order matters. Handlers and the SDK instance come first, then the Connection, then
        /// the queue threads. A DeviceCallback that fires before the final _queuesStarted
        /// assignment is logged, but its command is dropped by EnqueueResponse.
        /// </summary>
        public CommandManager(Action<string, bool> clientLogCallback, bool enableTraceLog = false)
        {
            _disposed = false;
            _queuesStarted = false;
            _criticalSection = new object();

            // Set the WriteLog method that the DLL should use (optional).
            if (clientLogCallback != null)
            {
                // Both wrappers close over the same client delegate and differ only in the flag
                // they pass.
                WriteLog = msg => clientLogCallback(msg, true);
                _clientLogCallback = msg => clientLogCallback(msg, false);
            }
            else
            {
                // No-op delegates keep WriteLog and _clientLogCallback non-null, so callers never
                // need null checks.
                WriteLog = _clientLogCallback = (msg) => { };
            }

			// Register the trace log callback
			Ingenico.SetLogHandler(_clientLogCallback);
			// Trace output turned on here goes to the handler registered on the line above.
			Ingenico.EnableTraceLog(enableTraceLog);

            // Get an RBA instance
            _rba = Ingenico.GetRBAInstance();

            // Set the connected/disconnected callbacks
            _rba.SetNotifyRbaConnected(() => WriteLog("RBA_SDK: Connected callback invoked."));
            // Unlike the connected notification, which goes through a setter, the disconnect
            // handler is assigned directly as a member.
            _rba.disconnectHandler =        () => WriteLog("RBA_SDK: Disconnected callback invoked.");

            // Save a static reference to this CommandManager in the DLL based on the RBA ID.
            _rbaId = _rba.GetInstanceId().ToString("D2");
            // The instance name is printed in quotes beside the id in each Log header.
            _rbaName = _rba.GetInstanceName();
            // The SDK calls DeviceCallback for messages the device sends on its own; it runs under
            // the same lock as Execute.
            _rba.pinpadHandler = DeviceCallback;
            // Registered under _rbaId and removed again in Dispose(bool), so the id must not
            // change in between.
            Ingenico.SaveCommandManager(_rbaId, this);

            // Created before the threads start; the properties above read from it.
            _connection = new Connection(this, WriteLog);

            // Start the request queue processing thread to handle outgoing requests 
            _requestCancellationTokenSource = new CancellationTokenSource();
            _requestQueue = new BlockingCollection<Command>();
            // A new Thread is a foreground thread by default, so while this loop runs it keeps the
            // process alive until Stop cancels it.
            _requestQueueThread = new Thread(ProcessRequestQueue);
            // ParameterizedThreadStart takes one object, so the queue and token are packed in an
            // array. ProcessRequestQueue unpacks index 0 as the queue and index 1 as the token.
            _requestQueueThread.Start(new object[] { _requestQueue, _requestCancellationTokenSource.Token });
            
            // Start the response queue processing thread to handle messages to the client
            _responseCancellationTokenSource = new CancellationTokenSource();
            _responseQueue = new BlockingCollection<Command>();
            _responseQueueThread = new Thread(ProcessResponseQueue);
            _responseQueueThread.Start(new object[] { _responseQueue, _responseCancellationTokenSource.Token });

            // Set only after both Start calls have returned; until then EnqueueRequest and
            // EnqueueResponse ignore input.
            _queuesStarted = true;

            // GetCallingAssembly gives the assembly whose code called this constructor. The prefix
            // test ignores case, so any casing of that assembly name sets the flag.
            _isIngenicoUpgrade = Assembly.GetCallingAssembly().FullName.StartsWith("IngenicoUpgrade", StringComparison.InvariantCultureIgnoreCase);

            WriteLog("CommandManager Instantiated.");
        }

        /// <summary>
        /// Logs before tearing down, while WriteLog and the SDK are still in place.
        /// SuppressFinalize keeps the finalizer from repeating the work.
        /// </summary>
        public void Dispose()
        {
            WriteLog("CommandManager Disposed.");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted, so the finalizer runs the same steps. Stop joins
        /// the request thread before _rba.Dispose, so no queued Execute can still be touching the
        /// SDK when it is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (Connected)
                _connection.Disconnect();

            Ingenico.RemoveCommandManager(_rbaId);
            Stop();

            // Each release is wrapped separately so one failure does not skip the other, and the
            // fields are still cleared and _disposed set.
            try { _rba.Dispose(); } catch { }
            try { _connection.Dispose(); } catch { }

            _connection = null;
            _rba = null;

            _disposed = true;
        }

        /// <summary>
        /// Runs the same teardown as Dispose for instances that were never disposed explicitly.
        /// </summary>
        ~CommandManager()
        {
            Dispose(false);
        }
        #endregion


        #region Public API

        /// <summary>
        /// Connect
        /// </summary>
        public void Connect(CommSettings commSettings, bool checkRBAVersion = true, string identity = null)
        {
            // Does nothing when already connected, so a second Connect call never reconnects with
            // new settings.
            if (!Connected)
            {
                _connection.Connect(commSettings, checkRBAVersion, identity);
            }
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public void Disconnect()
        {
            if (Connected)
            {
                _connection.Disconnect();
            }
        }

        /// <summary>
        /// Reboot
        /// </summary>
        public void Reboot()
        {
            if (Connected)
            {
                _connection.Reboot();
            }
        }

        /// <summary>
        /// Client must provide an asynchronous response callback.
        /// This asynchronous response callback will not be used if the command passed in to EnqueueRequest has a callback already.
        /// </summary>
        public void SetCallback(Action<Command> clientCallback)
        {
            // Read by the response thread for each command, so it can be set or replaced at any
            // time. Commands queued before it is set, and without their own callback, are only
            // logged.
            _clientCallback = clientCallback;
        }

        /// <summary>
        /// Cancels and joins the request thread first, then the response thread, then disposes each
        /// queue. The request thread's drain ends with a 500 ms sleep, so Stop blocks for at least
        /// that long.
        /// </summary>
        public void Stop()
        {
            WriteLog("CommandManager.Stop: Starting.");

            try
            {
                // Returns early when the queues never started, when Stop already ran (flag false),
                // or when cancellation is already requested.
                if (!_queuesStarted || (_requestCancellationTokenSource != null && _requestCancellationTokenSource.IsCancellationRequested))
                {
                    WriteLog("CommandManager.Stop: Warning: Already stopped.");
                    return;
                }

                _queuesStarted = false;

                if (_requestCancellationTokenSource != null)
                {
                    try { _requestCancellationTokenSource.Cancel(); } catch { }
                    // Join waits for the request thread to finish draining, which may still run
                    // Execute for queued device commands.
                    try { _requestQueueThread.Join(); } catch { }
                    try { _requestCancellationTokenSource.Dispose(); } catch { }

                    _requestCancellationTokenSource = null;
                }

                // Clearing the thread fields makes IsRunning false from here on.
                _requestQueueThread = null;

                if (_requestQueue != null)
                {
                    try { _requestQueue.Dispose(); } catch { }
                    _requestQueue = null;
                }

                if (_responseCancellationTokenSource != null)
                {
                    try { _responseCancellationTokenSource.Cancel(); } catch { }
                    try { _responseQueueThread.Join(); } catch { }
                    try { _responseCancellationTokenSource.Dispose(); } catch { }

                    _responseCancellationTokenSource = null;
                }

                _responseQueueThread = null;

                if (_responseQueue != null)
                {
                    try { _responseQueue.Dispose(); } catch { }
                    _responseQueue = null;
                }
            }
            finally
            {
                WriteLog("CommandManager.Stop: Finished.");
            }
        }

        /// <summary>
        /// Add a command to the queue.
        /// If the command has a callback, the command's callback will be used.
        /// If the command has a callback but SetCallback was also called, the command's callback will be used.
        /// </summary>
        public void EnqueueRequest(Command command)
        {
            // A null command is only reported here. While the queues run it is still added, and
            // the request thread then reports it as an exception.
            WriteLog(command != null 
                ? string.Format("CommandManager.EnqueueRequest: Command: '{0}'", command.Name ?? "[null]") 
                : "CommandManager.EnqueueRequest: Error. Command is null");

            // After Stop the flag is false, so the check short-circuits before touching the token
            // source, which is then null.
            if (_queuesStarted && !_requestCancellationTokenSource.IsCancellationRequested)
            { 
                _requestQueue.Add(command);
            }
        }

        /// <summary>
        /// Used by the request thread and DeviceCallback; after Stop, responses are dropped rather
        /// than added to a disposed collection.
        /// </summary>
        private void EnqueueResponse(Command command)
        {
            WriteLog(command != null
                ? string.Format("CommandManager.EnqueueResponse: Command: '{0}'", command.Name ?? "[null]")
                : "CommandManager.EnqueueResponse: Error. Command is null");
            
            if (_queuesStarted)
                _responseQueue.Add(command);
        }

        #endregion


        #region Message Queue Processing

        /// <summary>
        /// Worker loop for the request queue. It runs until cancellation, then drains what is left
        /// and exits.
        /// </summary>
        private void ProcessRequestQueue(object state)
        {
            try
            {
                WriteLog("RaldaRio.ProcessRequestQueue: Starting.");
                // Unpacks the array built in the constructor: index 0 is the queue, index 1 the
                // token.
                var requestQueue = (BlockingCollection<Command>)((object[])state)[0];
                var token = (CancellationToken)((object[])state)[1];

                while (true)
                {
                    Command cmd = null;

                    try
                    {
                        // Blocks until a command arrives; once the token is cancelled this throws
                        // OperationCanceledException and the drain branch below runs.
                        cmd = requestQueue.Take(token);

                        WriteLog(cmd != null 
                            ? string.Format("CommandManager.ProcessRequestQueue: Command taken: Name: '{0}'; FromTo: {1}; HasCallback: {2}", cmd.Name ?? "[null]", cmd.FromTo, cmd.Callback != null)
                            : "CommandManager.ProcessRequestQueue: Error. The command that is taken is null.");

                        // A null command throws here and ends up in the general catch, which reports
                        // it and goes on with the next command. A ToService command must be a
                        // ServiceRequest, or the cast below throws and is handled the same way.
                        if (cmd.FromTo == CommandDirection.Message)
                        {
                            Log(cmd);
                        }
                        else if (cmd.FromTo == CommandDirection.ToService)
                        {
                            // The log line names the delegate's target method. SpawnTask returns
                            // at once, so the request thread never waits for the service call.
                            Log(new LogMessage("Spawning service request - '" + ((ServiceRequest)cmd).InvocationMethod.Method.Name + "'", false));
                            SpawnTask((ServiceRequest)cmd);
                        }
                        else if (cmd.FromTo == CommandDirection.FromService)
                        {
                            // FromService commands are not executed; they are only forwarded so
                            // the response thread logs them and runs their callback.
                            EnqueueResponse(cmd);
                        }
                        else
                        {
                            // Covers ToDevice and every other direction not handled above. Execute
                            // fills response parameters when the command has a synchronous
                            // response.
                            Log(cmd);
                            Execute(cmd);

                            if (cmd.HasSynchronousResponse) //synchronous response
                            {
                                // Flipping the direction makes Log print the "<==" arrow with the
                                // response parameters instead of the request ones.
                                cmd.FromTo = CommandDirection.FromDevice;
                                EnqueueResponse(cmd);
                            }
                        }
                    }
                    catch (OperationCanceledException e) // Thrown when the cancellation token is signaled
                    {
                        // Reached once after Stop cancels the token; everything still queued is
                        // then processed below without the token.
                        WriteLog("RaldaRio.ProcessRequestQueue: OperationCanceledException: " + e);

                        // Drain the queue
                        while (requestQueue.Count > 0)
                        {
                            // Take without the token, so the cancelled token cannot throw again.
                            // The Count check means this single consumer never blocks here.
                            cmd = requestQueue.Take();

                            if (cmd.FromTo == CommandDirection.Message)
                            {
                                Log(cmd);
                            }
                            else if (cmd.FromTo == CommandDirection.ToService)
                            {
                                Log(new LogMessage("Spawnning service request - '" + ((ServiceRequest)cmd).InvocationMethod.Method.Name + "'", false));
                                SpawnTask((ServiceRequest)cmd);
                            }
                            else if (cmd.FromTo == CommandDirection.FromService)
                            {
                                EnqueueResponse(cmd);
                            }
                            else
                            {
                                Log(cmd);
                                // In the drain, an Execute failure is logged and skipped so the
                                // rest of the queue is still processed; there is no outer catch
                                // here.
                                try
                                {
                                    Execute(cmd);
                                }
                                catch (Exception ex)
                                {
                                    WriteLog("RaldaRio.ProcessRequestQueue: Exception while draining: " + ex);
                                    continue;
                                }

                                if (cmd.HasSynchronousResponse) //synchronous response
                                {
                                    cmd.FromTo = CommandDirection.FromDevice;
                                    EnqueueResponse(cmd);
                                }
                            }
                        }

                        // Queues a final note carrying the cancellation message.
                        EnqueueResponse(new LogMessage("In ProcessRequestQueue()  (" + requestQueue.Count.ToString() + " unprocessed command(s))  " + e.Message, false));
                        // Gives the response side half a second before this thread exits and Stop
                        // moves on to cancel the response thread.
                        Thread.Sleep(500);

                        // Leaves the loop, and with it the thread; the finally block logs the
                        // finish.
                        break;
                    }
                    catch (Exception e)
                    {
                        // Any other exception is reported and the thread goes on with the next
                        // queued request.
                        WriteLog("RaldaRio.ProcessRequestQueue: Exception: " + e);

                        // Reports the failure to the client as response-queue entries and then
                        // keeps serving requests; only cancellation ends this loop.
                        EnqueueResponse(new LogMessage("In ProcessRequestQueue()  (" + requestQueue.Count.ToString() + " unprocessed command(s))", false));

                        // cmd is still null when Take itself failed or a null command was taken;
                        // ExceptionThrown then carries no command.
                        if (cmd == null)
                        {
                            EnqueueResponse(new LogMessage("In ProcessRequestQueue()  (cmd is null)  " + e.Message, false));
                            EnqueueResponse(new ExceptionThrown(e, null));
                        }
                        else
                        {
                            EnqueueResponse(new LogMessage("In ProcessRequestQueue()  (" + cmd.Name + ")  " + e.Message, false));
                            EnqueueResponse(new ExceptionThrown(e, cmd));
                        }

                        // Unlike the response thread, this loop keeps running after an unexpected
                        // exception.
                        continue;
                    }
                }
            }
            finally
            {
                WriteLog("RaldaRio.ProcessRequestQueue: Finished.");
            }
        }

        /// <summary>
        /// Worker loop for the response queue. It delivers each command to a callback until
        /// cancelled, then logs what remains and exits.
        /// </summary>
        private void ProcessResponseQueue(object state)
        {
            try
            {
                WriteLog("RaldaRio.ProcessResponseQueue: Starting.");
                var responseQueue = (BlockingCollection<Command>)((object[])state)[0];
                var token = (CancellationToken)((object[])state)[1];

                while (true)
                {
                    Command cmd = null;

                    try
                    {
                        // Blocks until a response arrives; cancellation by Stop throws
                        // OperationCanceledException and leads to the drain below.
                        cmd = responseQueue.Take(token);

                        WriteLog(cmd != null 
                            ? string.Format("CommandManager.ProcessResponseQueue: Command taken: Name: '{0}'; FromTo: {1}; HasCallback: {2}", cmd.Name ?? "[null]", cmd.FromTo, cmd.Callback != null)
                            : "CommandManager.ProcessResponseQueue: Error. The command that is taken is null.");

                        // Null reaches this queue when DeviceCallback gets an unknown message id;
                        // it is reported and skipped.
                        if (cmd == null)
                        {
                            InvokeLogCallback("RaldaRio.ProcessResponseQueue: Warning. Null command obtained, invalid behavior.");
                            continue;
                        }

                        // Every response is logged, with parameters masked, before any callback
                        // sees it.
                        Log(cmd);

                        // The command's own callback takes priority, so _clientCallback only
                        // receives commands that have none.
                        if (cmd.Callback != null)
                        {
                            try
                            {
                                // Callback exceptions are caught and logged so a faulty handler
                                // does not stop delivery of later responses.
                                cmd.Callback(cmd);
                            }
                            catch (Exception e)
                            {
                                InvokeLogCallback("RaldaRio.ProcessResponseQueue: cmd.Callback threw an exception: " + e);
                            }
                        }
                        else if (_clientCallback != null)
                        {
                            try
                            {
                                _clientCallback(cmd);
                            }
                            catch (Exception e)
                            {
                                InvokeLogCallback("RaldaRio.ProcessResponseQueue: _clientCallback threw an exception: " + e);
                            }
                        }
                    }
                    catch (OperationCanceledException e) // Thrown when the cancellation token is signaled
                    {
                        InvokeLogCallback(string.Format("RaldaRio.ProcessResponseQueue: OperationCanceledException: {0}", e));

                        // During the drain, remaining responses are only logged; no callback is
                        // invoked. Log reports a null entry as an error line.
                        while (responseQueue.Count > 0)
                        {
                            cmd = responseQueue.Take();
                            Log(cmd);
                        }

                        Log(new LogMessage("In ProcessResponseQueue()  (" + responseQueue.Count.ToString() + " unprocessed command(s))  " + e.Message, false));
                        break;
                    }
                    catch (Exception e)
                    {
                        // Any other exception is logged and then ends the loop, so the response
                        // thread exits and IsRunning becomes false.
                        InvokeLogCallback(string.Format("RaldaRio.ProcessResponseQueue: Exception: {0}", e));

                        Log(new LogMessage("In ProcessResponseQueue()  (" + responseQueue.Count + " unprocessed command(s))", false));

                        if (cmd == null)
                        {
                            Log(new LogMessage("In ProcessResponseQueue()  (cmd is null)  " + e.Message, false));
                            Log(new ExceptionThrown(e, null));
                        }
                        else
                        {
                            Log(new LogMessage("In ProcessResponseQueue()  (" + cmd.Name + ")  " + e.Message, false));
                            Log(new ExceptionThrown(e, cmd));
                        }

                        break;
                    }
                }
            }
            finally
            {
                WriteLog("RaldaRio.ProcessResponseQueue: Finished.");
            }
        }

        /// <summary>
        /// Runs the service delegate with the command's Parameters as its state object.
        /// TaskCreationOptions.LongRunning asks the scheduler for a dedicated thread. The returned
        /// task is not kept.
        /// </summary>
        private void SpawnTask(ServiceRequest cmd)
        {
            // ** Task.Factory.StartNew(Object, CancellationToken, TaskCreationOptions, TaskScheduler) - Method(Action<T>, State, Options)
            Task.Factory.StartNew(cmd.InvocationMethod, (object)cmd.Parameters, TaskCreationOptions.LongRunning);
        }

        #region RBA SDK Execute

        /// <summary>
        /// Builds one SDK message and sends it while holding _criticalSection. Any non-OK SDK
        /// result throws ApplicationException, which the request thread reports as ExceptionThrown.
        /// </summary>
        internal void Execute(Command command)
        {
            lock (_criticalSection)
            {
                RBA_SDK.ERROR_ID rc;

                // The first occurrence of a parameter id uses SetParam and later ones use
                // AddParam. For the ids A, B, A this gives SetParam A, SetParam B, AddParam A.
                var setParams = new HashSet<RBA_SDK.PARAMETER_ID>();

                foreach (var requestParam in command.RequestParameterList)
                {
                    if (!setParams.Contains(requestParam.ParameterId))
                    {
                        setParams.Add(requestParam.ParameterId);

                        // The byte-array value is preferred whenever it is non-null; otherwise the
                        // string Value is sent.
                        if (requestParam.ValueAsByteArray != null)
                        {
                            rc = _rba.SetParam(requestParam.ParameterId, requestParam.ValueAsByteArray);
                        }
                        else
                        {
                            rc = _rba.SetParam(requestParam.ParameterId, requestParam.Value);
                        }

                        if (rc != RBA_SDK.ERROR_ID.RBA_OK)
                            throw new ApplicationException(string.Format("SetParam call failed (RBA_SDK.DLL) - [{0}]", rc));
                    }
                    else
                    {
                        if (requestParam.ValueAsByteArray != null)
                        {
                            rc = _rba.AddParam(requestParam.ParameterId, requestParam.ValueAsByteArray);
                        }
                        else
                        {
                            rc = _rba.AddParam(requestParam.ParameterId, requestParam.Value);
                        }

                        if (rc != RBA_SDK.ERROR_ID.RBA_OK)
                            throw new ApplicationException(string.Format("AddParam call failed (RBA_SDK.DLL) - [{0}]", rc));
                    }
                }

                // EMV tag ids are hex strings parsed to ints, for example "9F02" becomes 40706. A
                // non-hex id throws FormatException, which escapes like the other failures.
                if (command is CommandEMV)
                {
                    foreach (var emvTag in ((CommandEMV)command).EMVTagList)
                    {
                        var emvTagId = int.Parse(emvTag.TagId, System.Globalization.NumberStyles.AllowHexSpecifier);
                        if (emvTag.ValueFormatIsASCII)
                        {
                            if ((rc = _rba.AddTagParam(command.MessageID, emvTagId, emvTag.Value)) != RBA_SDK.ERROR_ID.RBA_OK)
                                throw new ApplicationException(string.Format("AddTagParam(string) call failed (RBA_SDK.DLL) - [{0}]", rc));
                        }
                        else
                        {
                            if ((rc = _rba.AddTagParam(command.MessageID, emvTagId, emvTag.ValueAsByteArray)) != RBA_SDK.ERROR_ID.RBA_OK)
                                throw new ApplicationException(string.Format("AddTagParam(byte[]) call failed (RBA_SDK.DLL) - [{0}]", rc));
                        }
                    }
                }

                // retry three times
                var j = 0;
                // Calls ProcessMessage up to four times: the first try plus up to three more while
                // the result is -101. With j at 0, 1, 2, 3, the fourth -101 makes ++j reach 4 and
                // the loop stops.
                do
                {
                    rc = _rba.ProcessMessage(command.MessageID);
                } while ((int)rc == -101 && ++j < 04);

                // A -103 result is accepted like RBA_OK, and every failure is ignored when the
                // calling-assembly flag is set.
                if (rc != RBA_SDK.ERROR_ID.RBA_OK && (int)rc != -103 && !_isIngenicoUpgrade)
                    throw new ApplicationException(string.Format("ProcessMessage call failed (RBA_SDK.DLL) - [{0}]", rc));

                // Response parameters are read while the lock is still held, so a DeviceCallback
                // cannot run between sending and reading.
                if (command.HasSynchronousResponse)
                {
                    GetCommandResponse(command);
                }
            }
        }

        //RBA_SDK_CS Method: PARAMETER_ID GetParam(ID_PARAMETERS param, out RBA_API.ERROR_ID result)
        internal void GetCommandResponse(Command cmd)
        {
            // Reads each response parameter with GetParam. A failure is reported as a LogMessage
            // on the response queue, but the returned value is still stored and the loop goes on.
            // It takes no lock itself; both callers already hold _criticalSection.
            var rc = RBA_SDK.ERROR_ID.RBA_OK;
            foreach (var commandParam in cmd.ResponseParameterList)
            {
                var val = _rba.GetParam(commandParam.ParameterId, out rc);
                if (rc != RBA_SDK.ERROR_ID.RBA_OK)
                    EnqueueResponse(new LogMessage(string.Format("GetCommandResponse({0}):  GetParam({1}) call failed (RBA_SDK.DLL) - [{2}]", cmd.Name, commandParam.ParameterId.ToString(), rc), false));
                commandParam.Value = val;
            }
        }

        //RBA_SDK_CS Method: byte[] GetTagParam(int messageId, out int bufLength), ***.GetTagParamLen(int msg); 
        public void GetCommandTags(CommandEMV cmd)
        {
            // Reads tags while GetTagParamLen for the message is above zero, adding one EMVTag
            // built from the returned tag number and buffer on each pass. It takes no lock of its
            // own.
            int nBufferLength;
            while ((nBufferLength = _rba.GetTagParamLen(cmd.MessageID)) > 0)
            {
                var buf = new byte[nBufferLength];
                var iTagNumber = _rba.GetTagParam(cmd.MessageID, out buf);
                cmd.EMVTagList.Add(new EMVTag(iTagNumber, buf));
            }
        }

        #endregion


        #region OBBEBEX Log API method

        /// <summary>
        /// Formats one log line for a command: an optional header with instance, time and direction
        /// arrow, then parameters chosen by direction with sensitive values masked, then EMV tags.
        /// Any exception inside is caught, so logging never stops a queue thread.
        /// </summary>
        private void Log(object command)
        {
            try
            {
                var logMsg = new StringBuilder();

                // Both a null argument and a non-Command object end here with a single error line.
                var cmd = command as Command;

                if (cmd == null)
                {
                    InvokeLogCallback(string.Format("<I={0} '{1}'> <{2:yyyy-MM-dd HH:mm:ss.fff}> [<OBBEBEX>]: Error. Trying to log a null command.", _rbaId, _rbaName, DateTime.Now));
                    return;
                }

                // Commands with HasLogHeader set get no header, so their line starts with the
                // parameter or message text.
                if (!cmd.HasLogHeader)
                {
                    logMsg.Append(string.Format(
                        "<I={0} '{1}'> <{2:yyyy-MM-dd HH:mm:ss.fff}> [<OBBEBEX>]: {3} {4} {5}",
                        _rbaId,
                        _rbaName,
                        DateTime.Now,
                        (cmd.FromTo == CommandDirection.ToDevice ? "==>"
                            : cmd.FromTo == CommandDirection.FromDevice ? "<=="
                                : (cmd.FromTo == CommandDirection.Message ? "" : "SVC")),
                        cmd.Name,
                        (cmd.FromTo == CommandDirection.ToDevice || cmd.FromTo == CommandDirection.FromDevice ? cmd.MessageID.ToString() : "")));
                }

                List<CommandParameter> report;

                // ToDevice logs the request parameters, FromDevice and FromService the response
                // parameters. Every other direction starts from an empty list and logs the message
                // or exception text instead.
                switch (cmd.FromTo)
                {
                    case CommandDirection.ToDevice:
                        report = cmd.RequestParameterList;
                        break;

                    case CommandDirection.FromDevice:
                        report = cmd.ResponseParameterList;
                        break;

                    case CommandDirection.FromService:
                        report = cmd.ResponseParameterList;
                        // A FromService authorization result that carries an exception has its
                        // type, message and stack trace appended before the parameters.
                        var res = cmd as MSRAuthorizationSvcResult;
                        if (res != null && res.Ex != null)
                        {
                            var ex = res.Ex;

                            logMsg.Append(string.Format(" {0} - {1}{2}{3}",
                                ex.GetType().Name,
                                ex.Message, 
                                Environment.NewLine,
                                ex.StackTrace));
                        }

                        break;

                    default: //CommandDirection.Internal or CommandDirection.Message
                        report = new List<CommandParameter>(); //can't read from a Message
                        
                        var logMessage = cmd as LogMessage;

                        if (logMessage != null)
                        {
                            logMsg.Append(logMessage.Message);
                        }
                        else
                        {
                            var logError = cmd as ExceptionThrown;
                            if (logError == null)
                            {
                                logMsg.Append("Error. Log Message is not of the type LogMessage or ExceptionThrown.");
                            }
                            else
                            {
                                logMsg.Append(string.Format(" {0} - {1}{2}{3}",
                                    logError.Ex.GetType().Name,
                                    logError.Ex.Message,
                                    Environment.NewLine,
                                    logError.Ex.StackTrace));

                                if (logError.Cmd != null)
                                {
                                    logMsg.Append(string.Format("{0}{1} {2}",
                                        Environment.NewLine,
                                        (logError.Cmd.FromTo == CommandDirection.ToDevice ? "==>"
                                            : logError.Cmd.FromTo == CommandDirection.FromDevice ? "<=="
                                                : (logError.Cmd.FromTo == CommandDirection.FromService ? "SVC" : "")),
                                        logError.Cmd.Name));

                                    // Both parameter lists of the failed command are appended, so
                                    // they go through the same masking as a normal command.
                                    if (logError.Cmd.RequestParameterList != null) report.AddRange(logError.Cmd.RequestParameterList);
                                    if (logError.Cmd.ResponseParameterList != null) report.AddRange(logError.Cmd.ResponseParameterList);
                                }
                            }
                        }

                        break;
                }

                // Carries state across loop iterations. An entry-mode parameter with one of the
                // two listed values sets it, and the next PIN block parameter is then masked and
                // the flag cleared.
                var isPinNextAmount = false;
                string description;
                string value = null;

                foreach (var commandParam in report)
                {
                    if (commandParam == null)
                    {
                        logMsg.Append("[Error: Command parameter is null]");
                        continue;
                    }

                    description = commandParam.ParameterId.ToString();

                    switch (commandParam.ParameterId)
                    {
                        case RBA_SDK.PARAMETER_ID.PARAMETER_SER_DATA_RESULT:
                            if (commandParam.Value == null)
                            {
                                logMsg.Append("[Error: Command parameter value is null for ServiceResultData]");
                                continue;
                            }

                            // Splits on '|': the first part replaces the description and the
                            // second becomes the value, so "Name|Value|x" logs "Name=Value" and
                            // ignores the rest.
                            var split = commandParam.Value.Split('|');

                            if (split.Length < 2)
                            {
                                logMsg.Append("[Error: Command parameter value for ServiceResultData has an invalid format]");
                                continue;
                            }

                            description = split[0];
                            value = split[1];

                            // When IsVS is set, the service result is logged unmasked.
                            if (Ingenico.IsVS)
                                break;

                            if ((int)cmd.MessageID == -13) //Card Read
                            {
                                int iPos;
                                int iStop;

                                // Replaces the text between the percent-encoded opening and
                                // closing markers with stars of the same length. For "a" followed
                                // by the 15-character opening marker, then "XYZ", then the closing
                                // marker: iPos is 1 + 15 = 16, iStop is 19, and "XYZ" becomes
                                // "***".
                                if ((iPos = value.IndexOf("%3ctrackdata%3e", StringComparison.Ordinal)) > -1)
                                {
                                    iPos += "%3ctrackdata%3e".Length;
                                    if ((iStop = value.IndexOf("%3c%2ftrackdata%3e", StringComparison.Ordinal)) > -1)
                                        value = value.Substring(0, iPos) + new string('*', iStop - iPos) + value.Substring(iStop);
                                }

                                if ((iPos = value.IndexOf("%3cpinblock%3e", StringComparison.Ordinal)) > -1)
                                {
                                    iPos += "%3cpinblock%3e".Length;
                                    if ((iStop = value.IndexOf("%3c%2fpinblock%3e", StringComparison.Ordinal)) > -1)
                                        value = value.Substring(0, iPos) + new string('*', iStop - iPos) + value.Substring(iStop);
                                }

                                if ((iPos = value.IndexOf("%3cksn%3e", StringComparison.Ordinal)) > -1)
                                {
                                    iPos += "%3cksn%3e".Length;
                                    if ((iStop = value.IndexOf("%3c%2fksn%3e", StringComparison.Ordinal)) > -1)
                                        value = value.Substring(0, iPos) + new string('*', iStop - iPos) + value.Substring(iStop);
                                }
                            }
                            else if ((int)cmd.MessageID == -14) //EMV Transaction
                            {
                                int iPos;
                                int iStop;

                                // For this message only the EMV tag section is masked, in the same
                                // way as the sections above.
                                if ((iPos = value.IndexOf("%3cemvtags%3e", StringComparison.Ordinal)) > -1)
                                {
                                    iPos += "%3cemvtags%3e".Length;
                                    if ((iStop = value.IndexOf("%3c%2femvtags%3e", StringComparison.Ordinal)) > -1)
                                        value = value.Substring(0, iPos) + new string('*', iStop - iPos) + value.Substring(iStop);
                                }
                            }

                            break;

                        case RBA_SDK.PARAMETER_ID.PARAMETER_ENTRY_MODE: //PIN Entry
                            // Logs the entry mode itself unmasked; it only arms the flag for the
                            // PIN block that follows.
                            if (!Ingenico.IsVS && (commandParam.Value.Equals("000401") || commandParam.Value.Equals("000810")))
                                isPinNextAmount = true;
                            value = commandParam.Value;
                            break;

                        case RBA_SDK.PARAMETER_ID.PARAMETER_PIN_BLK:
                            if (isPinNextAmount)
                            {
                                isPinNextAmount = false;
                                // Masked with stars of the same length as the value, so the length
                                // stays visible in the log.
                                value = new string('*', commandParam.Value.Length);
                            }
                            else
                                value = commandParam.Value;
                            break;

                        case RBA_SDK.PARAMETER_ID.PARAMETER_SER_TXN_RESULT:
                        case RBA_SDK.PARAMETER_ID.PARAMETER_MOBILE_SVC_RESULT_TAG:
                        case RBA_SDK.PARAMETER_ID.PARAMETER_MOBILE_SVC_RESULT_TLV:
                        case RBA_SDK.PARAMETER_ID.PARAMETER_MOBILE_SVC_RESULT_VALUE:
                        case RBA_SDK.PARAMETER_ID.PARAMETER_TRACK2_EQUIVALENT:
                        case RBA_SDK.PARAMETER_ID.PARAMETER_TRACK_1:
                            // These values are replaced by stars of equal length unless IsVS is
                            // set or the value is null.
                            if (!Ingenico.IsVS && commandParam.Value != null)
                                value = new string('*', commandParam.Value.Length);
                            break;

                        default: //these do not contain PCI data
                            value = commandParam.Value;
                            break;
                    }

                    // Each parameter is appended as two spaces followed by description=value.
                    logMsg.Append(string.Format("  {0}={1}", description, value));
                }


                var cmdTags = cmd as CommandEMV;

                if (cmdTags != null && cmdTags.EMVTagList != null)
                {
                    foreach (var emvTag in cmdTags.EMVTagList)
                    {
                        // The listed tag ids are masked unless IsVS is set. Masked tags show stars
                        // matching the hex length, and their ASCII form is left out.
                        var isEmvPciData = !Ingenico.IsVS &&
                                           (emvTag.TagId.Equals("57")
                                            || emvTag.TagId.Equals("5A")
                                            || emvTag.TagId.Equals("99")
                                            || emvTag.TagId.Equals("FF1D")
                                            || emvTag.TagId.Equals("FF1F")
                                            || emvTag.TagId.Equals("FF21")
                                           );

                        logMsg.Append(string.Format("  {0}={1}", 
                            emvTag.TagId, 
                            (isEmvPciData ? new string('*', (emvTag.ValueAsHex ?? "").Length) : emvTag.ValueAsHex)));

                        if (emvTag.ValueFormatIsASCII && !isEmvPciData)
                            logMsg.Append(string.Format(" [{0}]", emvTag.Value));
                    }
                }

                // The finished line goes to the client with the false flag through
                // InvokeLogCallback.
                InvokeLogCallback(logMsg.ToString());
            }
            catch (Exception e)
            {
                // The nested try keeps a failing log callback from throwing out of this catch
                // block.
                try
                { InvokeLogCallback(string.Format("Log Exception: {0}", e)); }
                catch
                { }
            }
        }

        /// <summary>
        /// Delivers a line to _clientLogCallback and swallows anything it throws. The constructor
        /// sets that field on both paths, so the Debug.Print branch, used only under IsVS, is
        /// reached only if the field is cleared.
        /// </summary>
        private void InvokeLogCallback(string msg)
        {
            if (_clientLogCallback != null)
            {
                try
                {
                    _clientLogCallback(msg);
                }
                catch
                {
                }
            }
            else
            {
                if (Ingenico.IsVS)
                    Debug.Print(msg);
            }
        }

        #endregion

        #endregion


        #region Protected Methods

        /// <summary>
        /// Invoked by the SDK through pinpadHandler for device-initiated messages. It maps the
        /// message id to a new command, reads its response parameters under the same lock as
        /// Execute, and for the EMV statuses also reads its tags.
        /// </summary>
        private void DeviceCallback(RBA_SDK.MESSAGE_ID msgID)
        {
            lock (_criticalSection)
            {
                Command app;

                switch (msgID)
                {
                    case RBA_SDK.MESSAGE_ID.MSG_OFFLINE_CMDS:
                        app = new Offline(CommandDirection.FromDevice);
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_SERIAL_PC_CMD_TRANSACT:
                        app = new CardStatus();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_SERIAL_RESET:
                        app = new HardReset();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_E_SIGNATURE:
                        app = new SignatureRequest();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_NUMERIC_INPUT:
                        app = new NumericInputRequest();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.RBA_TEST_API:
                        app = new CardReadRequest();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_SERVICE:
                        app = new FormEntryRequest();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_FILE_OPEN_WRITE:
                        app = new FileWrite();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_PIN_ENTRY:
                        app = new PINEntry();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_AUTHORIZATION:
                        app = new AuthorizationRequest();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_EMV_EVENT_STATUS_34:
                        app = new EMVStatus();
                        GetCommandResponse(app);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_EMV_EVENT_STATUS_39: //Track2 Equivalent Data Retrieval
                        app = new EMVTrack2EquivalentData();
                        GetCommandResponse(app);
                        // Parameters are read before tags for the EMV statuses, each through the
                        // same SDK instance.
                        GetCommandTags(app as CommandEMV);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_EMV_EVENT_STATUS_50: //Authorization Request
                        app = new EMVAuthorizationRequest();
                        GetCommandResponse(app);
                        GetCommandTags(app as CommandEMV);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_EMV_EVENT_STATUS_68: //Authorization Confirmation
                        app = new EMVAuthorizationConfirmationResponse();
                        GetCommandResponse(app);
                        GetCommandTags(app as CommandEMV);
                        break;

                    case RBA_SDK.MESSAGE_ID.MSG_EMV_EVENT_STATUS_99: //Terminal Capabilities
                        app = new EMVTerminalCapabilities();
                        GetCommandResponse(app);
                        GetCommandTags(app as CommandEMV);
                        break;

                    default:
                        // For an unknown id, the null app is still logged and enqueued;
                        // EnqueueResponse reports it, and the response thread warns and skips it.
                        app = null;
                        break;
                }

                // The response is enqueued while the lock is still held; it is dropped if the
                // queues are not running.
                WriteLog("RaldaRio.DeviceCallback: msgID: '" + msgID + "'; Command: '" + (app != null ? app.Name ?? "[null]" : "ERROR. UNKNOWN RESPONSE MESSAGE ID!") + "'");

                //We're done. Enqueue the response
                EnqueueResponse(app);
            }
        }

        #endregion
    }
}
