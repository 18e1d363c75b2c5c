/*
 * Wraps one TCP connection to a device, optionally secured with TLS, behind the IDeviceComm
 * contract. The constructor turns the configured address into an ordered list of endpoints, and
 * Connect tries them in turn. On success it starts a background task that reads from the socket or
 * SslStream into a shared byte buffer. Incoming bytes are handed to DataReceived either when a
 * silence timer fires or at once when a per-send predicate says the reply is complete. The buffer
 * keeps its bytes until ClearReceivedData, Flush or a reset removes them. ResetComm, the receive
 * task and the silence callback coordinate through ConnectedEvent, FlushDataDetected and
 * _dataReceivedLock.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DeviceFramework.CommonTypes;
using IDeviceComm = DeviceFramework.CommonTypes.IDeviceComm;
using Logger = DeviceFramework.CommonTypes.Logger;
using LockingList = DeviceFramework.Data.LockingList<byte>;
using CommunicationChannel = DeviceFramework.CommonTypes.CommunicationChannel;
using EventTimer = DeviceFramework.CommonTypes.EventTimer;
using DataReceivedEventArgs = DeviceFramework.CommonTypes.DataReceivedEventArgs;
using DataReceivedEventHandler = DeviceFramework.CommonTypes.DataReceivedEventHandler;
using TaskStatus = System.Threading.Tasks.TaskStatus;

#endregion

namespace DeviceFramework.Communications
{
    /// <summary>
    /// Each instance owns at most one TcpClient at a time; Connect, Disconnect, Reconnect and Flush
    /// with resetComm all tear it down through ResetComm before building a new one.
    /// </summary>
    public class DeviceCommTcpip : IDeviceComm
    {
        #region DeviceComm object fields
        /// <summary>
        /// Never null after construction: a null logger passed to the constructor is replaced by
        /// Logger.ToVoid, so Log.Write can be called without checks.
        /// </summary>
        private Logger Log { get; set; }

        private TcpipConfig Config { get; set; }

        /// <summary>
        /// Endpoints Connect tries in array order, built once in the constructor from
        /// Config.Address and Config.Port; never empty once construction succeeds.
        /// </summary>
        private IPEndPoint[] TargetAddress { get; set; }

        /// <summary>
        /// Set to the endpoint that accepted the connection and cleared again by ResetComm.
        /// </summary>
        private IPEndPoint ConnectedEndPoint { get; set; }

        private TcpClient Comm { get; set; }

        /// <summary>
        /// Null for unencrypted connections; whether it is null decides if reads and writes go
        /// through the raw socket or through TLS.
        /// </summary>
        private SslStream SocketStream { get; set; }

        /// <summary>
        /// Prefixes log lines with the remote endpoint, e.g. "host:port: ", and falls back to an
        /// empty string whenever there is no live connected socket to ask.
        /// </summary>
        private string LogPrefix
        {
            get
            {
                if (Comm == null || !Comm.Connected || Comm.Client == null || Comm.Client.RemoteEndPoint == null)
                    return "";
                return Comm.Client.RemoteEndPoint + ": ";
            }
        }
        #endregion

        #region Private DeviceCommTcpip fields

        /// <summary>
        /// Completion test supplied with the latest SendData call; it receives the whole
        /// ReceivedDataBuffer, and a true result delivers the data without waiting for silence. It
        /// is cleared after it fires once.
        /// </summary>
        private Func<object, bool> IsImmediateResponse { get; set; }

        /// <summary>
        /// Accumulates every received chunk; each DataReceived event gets a snapshot of all of it,
        /// and bytes leave only through ClearReceivedData, Flush or ResetComm.
        /// </summary>
        private LockingList ReceivedDataBuffer { get; set; }

        /// <summary>
        /// Created anew for each receive task; ResetComm cancels it only while that task is still
        /// live.
        /// </summary>
        private CancellationTokenSource DataReceivedHandlerTokenSrc { get; set; }

        private Task DataReceivedTask { get; set; }

        /// <summary>
        /// Created in StartDataReceivingTask with DataReadTimeout and OnDataReceivedSilenceOccurred
        /// as its callback; the receive task calls Start after each chunk that is not an immediate
        /// response.
        /// </summary>
        private EventTimer DataReceivedSilenceTimer { get; set; }

        /// <summary>
        /// Manual-reset gate the receive loop waits on while the link is down. It is set when a
        /// connection comes up and reset by ResetComm, by a Disconnected status event and when the
        /// receive task exits.
        /// </summary>
        private ManualResetEvent ConnectedEvent { get; set; }

        /// <summary>
        /// Non-null only while Flush waits for silence. In that window the receive task signals it
        /// instead of buffering, the silence callback discards the buffer, and SendData drops
        /// outgoing data.
        /// </summary>
        private AutoResetEvent FlushDataDetected { get; set; }
        #endregion

        #region IDeviceComm Members
        /// <summary>
        /// Id is "address:port" and Name is the raw configured address, both taken from the config
        /// in the constructor.
        /// </summary>
        public CommunicationChannel Channel { get; set; }

        public string ConnectionStatus
        {
            get { return IsConnected ? "Connected" : "Disconnected"; }
        }

        public bool IsConnected
        {
            get
            {
                try
                {
                    if (Comm == null)
                        return false;
                    // Poll with SelectRead also reports true when the peer has closed or reset the
                    // link; true together with nothing Available means the link is gone. The
                    // receiving task may take arriving bytes between the two calls, so a gone link
                    // is confirmed by a second look. Poll waits at most 1 microsecond.
                    return !(Comm.Client.Poll(1, SelectMode.SelectRead) && Comm.Client.Available == 0
                             && Comm.Client.Poll(1, SelectMode.SelectRead) && Comm.Client.Available == 0);
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Also used as the interval for the silence timer, so it sets how long the line must stay
        /// quiet before buffered bytes are delivered.
        /// </summary>
        public int DataReadTimeout
        {
            get { return Config.DataReadTimeout; }
        }

        /// <summary>
        /// Raised with a copy of the full receive buffer, never with just the latest chunk.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;
        /// <summary>
        /// Always has at least the constructor's own OnConnectionStatusChanged subscriber, which
        /// mirrors Connected and Disconnected onto ConnectedEvent.
        /// </summary>
        public event ConnectionStatusEventHandler ConnectionStatusChanged;
        public event ConnectionErrorEventHandler ConnectionError;
        /// <summary>
        /// Raised before each chunk is appended, carrying the receive buffer's size and the byte
        /// count held before the append.
        /// </summary>
        public event DataReceivedProgressEventHandler DataReceivedProgress;

        /// <summary>
        /// Shared by OnDataReceivedSilenceOccurred and ResetComm so a reset cannot clear or null
        /// state while received data is being delivered.
        /// </summary>
        private readonly object _dataReceivedLock = new object();

        /// <summary>
        /// Resolves the target endpoints eagerly, so bad addresses or ports fail here with
        /// ApplicationException rather than later in Connect.
        /// </summary>
        public DeviceCommTcpip(TcpipConfig config, Logger log)
        {
            Log = log ?? Logger.ToVoid;
            Config = config;
            Channel = new CommunicationChannel { Id = $"{config.Address}:{config.Port}", Name = config.Address, Description = "TCP/IP" };
            ConnectedEvent = new ManualResetEvent(false);
            // Subscribing here means every status event raised by this class also opens or closes
            // the ConnectedEvent gate for the receive task.
            ConnectionStatusChanged += OnConnectionStatusChanged;

            ReceivedDataBuffer = new LockingList();

            IPAddress[] addresses;

            //	Try parsing the IP address from the provided string
            try
            {
                //	In case the provided value is valid IP only one attempt is used for connection.
                addresses = new[] { IPAddress.Parse(Config.Address) };
            }
            catch (FormatException)
            {
                //	If provided string is not valid IP try to resolve it
                try
                {
                    // A host name may resolve to several addresses; Connect then tries each in the
                    // order returned here.
                    addresses = Dns.GetHostAddresses(Config.Address);
                }
                catch (Exception ex)
                {
                    //	If DNS resolving have failed the Config.Address might be a MAC address, lets give it a chance and try resolving it.
                    var ip = GetIpFromMac(Config.Address);
                    // Reached only when IP parsing and DNS both fail and the ARP table has no
                    // matching line, so the message covers all three attempts.
                    if (ip == null)
                        throw new ApplicationException(string.Format("The provided ITcpipConfig.Address value '{0}' cannot be parsed to IP or resolved.", Config.Address ?? "null"), ex);
                    addresses = new[] { ip };
                }
            }

            int port;
            // Port is kept as a string in the config; for example "80a" fails TryParse and throws
            // here.
            if (!int.TryParse(Config.Port, out port))
                throw new ApplicationException(string.Format("The provided ITcpipConfig.Port '{0}' value cannot be parsed to int.", Config.Port));

            // IPEndPoint.MinPort is 0 and MaxPort is 65535, so for example "70000" parses as an
            // int but is rejected here.
            if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
                throw new ApplicationException(string.Format("The provided ITcpipConfig.Port '{0}' is out of valid range, the acceptable range is {1}-{2}.",
                    Config.Port, IPEndPoint.MinPort, IPEndPoint.MaxPort));

            // Every resolved address gets the same port; three DNS results give three endpoints
            // for Connect to try in turn.
            TargetAddress = addresses.Select(address => new IPEndPoint(address, port)).ToArray();

            // Can happen if DNS resolution succeeds but returns no addresses.
            if (TargetAddress.Length == 0)
                throw new ApplicationException("The connection address list is empty.");
        }

        /// <summary>
        /// Must run only after a connection is up. It assumes Comm is live and starts a fresh
        /// timer, token and task each time without stopping earlier ones, so ResetComm has to run
        /// between connections.
        /// </summary>
        private void StartDataReceivingTask()
        {
            // Opens the gate first so the new task does not block in WaitAny even if the status
            // event has not been raised yet, as on the TLS path where it is raised afterwards.
            ConnectedEvent.Set();

            DataReceivedSilenceTimer = new EventTimer(DataReadTimeout, OnDataReceivedSilenceOccurred);

            DataReceivedHandlerTokenSrc = new CancellationTokenSource();
            var taskCancellationToken = DataReceivedHandlerTokenSrc.Token;

            // The token is passed both to Task.Run and into the loop; the loop checks it between
            // reads and while waiting for the gate, but a blocking read itself does not observe
            // it.
            DataReceivedTask = Task.Run(() => { DataReceivedTaskHandler(taskCancellationToken); }, taskCancellationToken);
        }

        /// <summary>
        /// Delivers buffered data and is entered both from the silence timer and directly from the
        /// receive task when IsImmediateResponse matches, so it stops the timer itself to avoid a
        /// second delivery of the same bytes.
        /// </summary>
        private void OnDataReceivedSilenceOccurred(DateTime signaledTime)
        {
            try
            {
                // Holding the shared lock keeps ResetComm from disposing or clearing state between
                // the checks below and the event call.
                lock (_dataReceivedLock)
                {
                    if (DataReceivedSilenceTimer != null)
                        DataReceivedSilenceTimer.Stop(true);

                    // With no subscriber the bytes stay in the buffer and are included in the next
                    // delivery.
                    if (DataReceived == null || ReceivedDataBuffer == null)
                        return;

                    if (ReceivedDataBuffer.Count == 0)
                        return;

                    // While Flush waits for silence, anything that reached the buffer is thrown
                    // away instead of delivered.
                    if (FlushDataDetected != null)
                    {
                        ReceivedDataBuffer.Clear();
                        return;
                    }

                    // ToArray gives subscribers a snapshot. The buffer itself is not cleared, so
                    // the next delivery repeats these bytes unless the consumer removes them with
                    // ClearReceivedData.
                    DataReceived(this, new DataReceivedEventArgs(ReceivedDataBuffer.ToArray()));
                }
            }
            finally { }
        }

        /// <summary>
        /// Runs on a pool thread for one connection. It loops reading chunks until cancelled, the
        /// peer closes, or an exception ends it, and always resets ConnectedEvent on the way out.
        /// </summary>
        private void DataReceivedTaskHandler(CancellationToken taskCancellationToken)
        {
            try
            {
                // One reusable read buffer sized by Config.ReceiveBufferSize; each read fills at
                // most that many bytes, and only the first length bytes are copied out.
                var buffer = new byte[Config.ReceiveBufferSize];

                while (!taskCancellationToken.IsCancellationRequested)
                {
                    if (!IsConnected)
                    {
                        // Index 0 means the gate opened and the loop goes on to read; index 1
                        // means the token was cancelled while the link was down.
                        var index = WaitHandle.WaitAny(new WaitHandle[] { ConnectedEvent, taskCancellationToken.WaitHandle });
                        if (index == 1)
                            return; // External cancellation was called.
                    }

                    // Blocks until data arrives, the peer closes, or the socket or stream is
                    // closed under it by ResetComm, which turns the wait into an exception handled
                    // below.
                    var length = SocketStream == null ? Comm.Client.Receive(buffer) : SocketStream.Read(buffer, 0, buffer.Length);

                    // A zero-length read is the peer's orderly close; the Disconnected event also
                    // resets ConnectedEvent through the constructor's subscription.
                    if (length == 0)
                    {
                        if (ConnectionStatusChanged != null)
                            ConnectionStatusChanged(this, new ConnectionStatusEventArgs(ConnectionStatusType.Disconnected, "Lost connection."));

                        if (ConnectionError != null)
                            ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.ConnectionFailure, "Lost connection."));
                        return;
                    }

                    // Read into a local once, because Flush sets the field back to null from
                    // another thread and the event may be disposed between the check and Set.
                    var flushEvent = FlushDataDetected;
                    if (flushEvent != null)
                    {
                        // Tells Flush that the line is not yet silent.
                        try { flushEvent.Set(); }
                        catch (ObjectDisposedException) { }
                    }
                    else
                    {
                        // Only non-flush data counts as progress; bytes arriving during a silence
                        // wait are dropped without being reported.
                        if (DataReceivedProgress != null)
                            DataReceivedProgress(this, new DataReceivedProgressEventArgs(buffer.Length, ReceivedDataBuffer.Count));

                        // Only the bytes actually read are appended; for example a 4096-byte
                        // buffer with length 12 adds 12 bytes.
                        ReceivedDataBuffer.AddRange(buffer, length);

                        // The predicate sees the whole accumulated buffer, not just this chunk, so
                        // it can recognise a reply that arrived split over several reads.
                        if (IsImmediateResponse != null && IsImmediateResponse(ReceivedDataBuffer))
                        {
                            OnDataReceivedSilenceOccurred(DateTime.Now);
                            // Clearing after the first match makes later chunks go back to
                            // silence-based delivery until the next SendData supplies a new
                            // predicate.
                            IsImmediateResponse = null;
                        }
                        else
                            DataReceivedSilenceTimer.Start();
                    }
                }
            }
            catch (OperationCanceledException)	//	Task was canceled.
            {
            }
            catch (IOException ex)
            {
                // IOException is typically what SslStream reads throw when the transport fails, so
                // it is reported like a lost connection.
                Log.Write(string.Format("{0}DeviceCommTcpip.DataReceivedTaskHandler: IOException: {1}", LogPrefix, ex.Message));

                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, new ConnectionStatusEventArgs(ConnectionStatusType.Disconnected, "Lost connection."));

                if (ConnectionError != null)
                    ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.ConnectionFailure, ex.Message));
            }
            catch (SocketException se)
            {
                Log.Write(string.Format("{0}DeviceCommTcpip.DataReceivedTaskHandler: SocketException: 0x{1:X8}, {2}. {3}",
                                        LogPrefix, se.ErrorCode, se.SocketErrorCode, se.Message));
                
                // Without a subscriber there is nothing to classify; the finally block still
                // resets the gate.
                if (ConnectionError == null)
                    return;

                ConnectionErrorType errorType;
                // Maps the socket error into the framework's error categories. For example
                // TimedOut becomes ConnectionTimeout, ConnectionReset becomes ConnectionFailure,
                // AccessDenied stays AccessDenied, and any code not listed falls to Unexpected.
                switch (se.SocketErrorCode)
                {
                    case SocketError.SocketError:
                    case SocketError.OperationAborted:  //  There is no exact mapping.
                    case SocketError.IOPending:         //  There is no exact mapping.
                    case SocketError.Interrupted:
                    case SocketError.Fault:
                    case SocketError.TooManyOpenSockets:
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.NetworkReset:
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                    case SocketError.NoBufferSpaceAvailable:
                    case SocketError.NotConnected:
                    case SocketError.Shutdown:
                    case SocketError.ConnectionRefused:
                    case SocketError.HostDown:
                    case SocketError.HostUnreachable:
                    case SocketError.ProcessLimit:
                    case SocketError.SystemNotReady:
                    case SocketError.NotInitialized:
                    case SocketError.Disconnecting:
                    case SocketError.TryAgain:
                    case SocketError.NoRecovery:
                        errorType = ConnectionErrorType.ConnectionFailure;
                        break;

                    case SocketError.AccessDenied:
                        errorType = ConnectionErrorType.AccessDenied;
                        break;

                    case SocketError.InvalidArgument:
                    case SocketError.NotSocket:
                    case SocketError.DestinationAddressRequired:
                    case SocketError.MessageSize:
                    case SocketError.ProtocolType:
                    case SocketError.ProtocolOption:
                    case SocketError.OperationNotSupported:
                    case SocketError.AddressAlreadyInUse:
                    case SocketError.AddressNotAvailable:
                    case SocketError.TypeNotFound:
                    case SocketError.HostNotFound:
                    case SocketError.NoData:
                        errorType = ConnectionErrorType.InvalidConfiguration;
                        break;

                    case SocketError.ProtocolNotSupported:
                    case SocketError.SocketNotSupported:
                    case SocketError.ProtocolFamilyNotSupported:
                    case SocketError.AddressFamilyNotSupported:
                    case SocketError.VersionNotSupported:
                        errorType = ConnectionErrorType.NotSupported;
                        break;

                    case SocketError.TimedOut:
                        errorType = ConnectionErrorType.ConnectionTimeout;
                        break;

                    // These codes describe non-failure states, so they are reported with error
                    // type None.
                    case SocketError.Success:
                    case SocketError.WouldBlock:
                    case SocketError.InProgress:
                    case SocketError.AlreadyInProgress:
                    case SocketError.IsConnected:
                        errorType = ConnectionErrorType.None;
                        break;

                    default:
                        errorType = ConnectionErrorType.Unexpected;
                        break;
                }
                
                ConnectionError(this, new ConnectionErrorEventArgs(errorType, se.Message));
            }
            catch (Exception ex)
            {
                // Other exceptions end the task after logging only, without raising
                // ConnectionStatusChanged or ConnectionError.
                Log.Write(string.Format("{1}DeviceCommTcpip.DataReceivedTaskHandler: Exception occurred, task exiting. {0}", ex.Message, LogPrefix));
            }
            finally
            {
                // Closes the gate so a status check or a later task sees the link as down. It is
                // guarded because Dispose may already have nulled the event.
                if (ConnectedEvent != null)
                    ConnectedEvent.Reset();
            }
        }

        /// <summary>
        /// Keeps ConnectedEvent in step with status notifications; every status other than
        /// Connected closes the gate.
        /// </summary>
        private void OnConnectionStatusChanged(object sender, ConnectionStatusEventArgs ea)
        {
            if (ConnectedEvent == null)
                return;

            if (ea.StatusType == ConnectionStatusType.Connected)
                ConnectedEvent.Set();
            else
                ConnectedEvent.Reset();
        }

        /// <summary>
        /// After Dispose, ConnectedEvent is null, which the guarded code paths tolerate.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Closes the connection and stops the receive task while ConnectedEvent still
                // exists, since ResetComm resets it.
                ResetComm();

                if (ConnectedEvent != null)
                {
                    ConnectedEvent.Dispose();
                    ConnectedEvent = null;
                }
            }
            finally { }
        }
        #endregion

        #region SelectComm private metods
        /// <summary>
        /// Dispose active resources.
        /// </summary>
        private void ResetComm()
        {
            try
            {
                // Taken so a reset cannot interleave with OnDataReceivedSilenceOccurred delivering
                // the buffer.
                lock (_dataReceivedLock)
                {
                    // Closed first so that, if the receive loop survives the close below, it waits
                    // on the gate instead of reading from a dead socket.
                    if (ConnectedEvent != null)
                        ConnectedEvent.Reset();

                    // The SslStream was built with leaveInnerStreamOpen false, so disposing it
                    // also closes the underlying network stream.
                    if (SocketStream != null)
                    {
                        SocketStream.Dispose();
                        SocketStream = null;
                    }

                    // Closing the client before cancelling is what unblocks a receive task stuck
                    // in Receive or Read; the token alone would not.
                    if (Comm != null)
                    {
                        Comm.Close();
                        Comm = null;
                    }

                    if (DataReceivedHandlerTokenSrc != null)
                    {
                        // wait for task that was waiting for read to complete to exit
                        if (DataReceivedTask != null)
                        {
                            // Cancels only a task that has not already finished, faulted or been
                            // cancelled.
                            if (!DataReceivedTask.IsCanceled && !DataReceivedTask.IsCompleted && !DataReceivedTask.IsFaulted)
                                DataReceivedHandlerTokenSrc.Cancel();

                            // A task still in Running state is left undisposed, since disposing a
                            // task that has not completed throws.
                            if (DataReceivedTask.Status != TaskStatus.Running)
                                DataReceivedTask.Dispose();
                        }
                        DataReceivedHandlerTokenSrc.Dispose();
                    }

                    // Drops any undelivered or unconsumed bytes so they cannot mix with data from
                    // the next connection.
                    if (ReceivedDataBuffer != null && ReceivedDataBuffer.Count != 0)
                        ReceivedDataBuffer.Clear();
                    DataReceivedTask = null;
                    DataReceivedHandlerTokenSrc = null;
                    ConnectedEndPoint = null;
                }
            }
            finally { }
        }
        #endregion

        /// <summary>
        ///     Connect the port
        /// </summary>
        public ConnectionResult Connect()
        {
            // validation
            if (TargetAddress == null || TargetAddress.Length == 0)
                return new ConnectionResult { Status = ConnectionStatusType.Invalid, Error = ConnectionErrorType.InvalidConfiguration, ErrorMessage = "The address where to connect is missing." };

            // Connect tries each endpoint in order until one connects, then either starts
            // receiving right away or first completes a TLS handshake. The TLS host name comes
            // from Config.CertificateName and falls back to Config.Address.
            var certificateName = !string.IsNullOrEmpty(Config.CertificateName) ? Config.CertificateName : Config.Address;
            if (string.IsNullOrEmpty(certificateName))
                return new ConnectionResult { Status = ConnectionStatusType.Invalid, Error = ConnectionErrorType.InvalidConfiguration, ErrorMessage = "Unable to determine the connection address." };
            
            // An existing live connection is torn down first, so calling Connect twice yields a
            // fresh connection rather than two receive tasks.
            if (IsConnected)
                Disconnect();

            // Holds the outcome of the most recent attempt; only the last failure is returned if
            // every endpoint fails.
            var error = ConnectionErrorType.None;
            var errorMessage = "";

            foreach (var endPoint in TargetAddress)
            {
                try
                {
                    Log.Write(string.Format("DeviceCommTcpip.Connect: Attempting to connect to '{0}'.", endPoint));

                    // A new client per endpoint, because a TcpClient whose connect failed or was
                    // closed cannot be reused for another attempt.
                    Comm = new TcpClient {SendTimeout = Config.SendTimeout};

                    Task ctOp = null;

                    try
                    {
                        // A refused or failed connect faults this task, and the Wait below then
                        // throws an AggregateException that lands in the catch and is reported as
                        // Unexpected.
                        ctOp = Comm.ConnectAsync(endPoint.Address, endPoint.Port);

                        // Adds a fixed 300 ms to every attempt before the timeout wait starts;
                        // with ConnectionTimeout 2000 and three endpoints, the worst case is about
                        // 3 × 2300 = 6900 ms.
                        using (var task = Task.Delay(300))
                            task.Wait();

                        // Config.ConnectionTimeout is in milliseconds; a timed-out attempt closes
                        // its client and moves on to the next endpoint.
                        if (!ctOp.Wait(Config.ConnectionTimeout))
                        {
                            error = ConnectionErrorType.ConnectionTimeout;
                            errorMessage = string.Format("Connection attempt to '{0}' have timed out after {1:N0} ms.", endPoint, Config.ConnectionTimeout);
                            Comm.Close();
                            Comm = null;
                            continue;
                        }
                    }
                    finally
                    {
                        // Disposes the connect task only once it has finished, since disposing an
                        // unfinished task throws.
                        if (ctOp != null && (ctOp.IsCompleted || ctOp.IsFaulted || ctOp.IsCanceled))
                            ctOp.Dispose();
                    }

                    // The connect task completing is not taken as success on its own; the socket
                    // must also pass the IsConnected poll.
                    if (IsConnected)
                    {
                        error = ConnectionErrorType.None;
                        errorMessage = "";

                        Log.Write(string.Format("DeviceCommTcpip.Connect: Connection established. End point: '{0}'.", endPoint));
                        ConnectedEndPoint = endPoint;
                        break;
                    }

                    // Reached when the connect completed but the socket already looks closed.
                    error = ConnectionErrorType.ConnectionFailure;
                    errorMessage = string.Format("Connection attempt to '{0}' have failed.", endPoint);
                    continue;
                }
                catch (Exception ex)
                {
                    error = ConnectionErrorType.Unexpected;
                    errorMessage = string.Format("Connection attempt to '{0}' have finished with an unexpected error: {1}.", endPoint, ex.Message);
                    Log.Write(string.Format("DeviceCommTcpip.Connect: Connection attempt to '{0}' have failed. Error: {1}", endPoint, ex.Message));
                    if (Comm != null)
                    {
                        Comm.Close();
                        Comm = null;
                    }
                }
            }

            // Covers both an empty success, where the loop ended with every attempt failed, and a
            // link that dropped right after connecting. ResetComm clears any half-built state.
            if (!IsConnected || Comm == null)
            {
                Log.Write("DeviceCommTcpip.Connect: Unable to connect, all connection attempts have failed.");
                ResetComm();
                return new ConnectionResult
                       {
                           Status = ConnectionStatusType.Disconnected,
                           Error = error != ConnectionErrorType.None ? error : ConnectionErrorType.ConnectionFailure,
                           ErrorMessage = (errorMessage != string.Empty) ? errorMessage : "Failed to establish connection."
                       };
            }

            // Unencrypted path: the Connected event opens the gate through
            // OnConnectionStatusChanged, and StartDataReceivingTask opens it again, so the order
            // of the two does not matter here.
            if (Config.Encryption == System.Security.Authentication.SslProtocols.None)
            {
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, new ConnectionStatusEventArgs(ConnectionStatusType.Connected, "Connected"));
                StartDataReceivingTask();
                return new ConnectionResult {Status = ConnectionStatusType.Connected};
            }

            try
            {
                // The SslStream takes ownership of the network stream, and all later reads and
                // writes go through it because SocketStream is no longer null.
                SocketStream = new SslStream(Comm.GetStream(), leaveInnerStreamOpen: false,
                    userCertificateValidationCallback: ValidateServerCertificate,
                    userCertificateSelectionCallback: null);
            }
            catch (Exception ex)
            {
                ResetComm();
                return new ConnectionResult
                {
                    Status = ConnectionStatusType.Disconnected,
                    Error = ConnectionErrorType.ConnectionFailure,
                    ErrorMessage = "Unable to establish the encrypted connection. " + ex.Message
                };
            }

            try
            {
                // The name given here is checked against the server certificate; a mismatch
                // reaches ValidateServerCertificate as RemoteCertificateNameMismatch. Only
                // AuthenticationException is turned into a result; other exceptions from the
                // handshake leave this method.
                SocketStream.AuthenticateAsClient(certificateName);
            }
            catch (AuthenticationException ex)
            {
                ResetComm();
                return new ConnectionResult
                {
                    Status = ConnectionStatusType.Disconnected,
                    Error = ConnectionErrorType.ConnectionFailure,
                    ErrorMessage = "Unable to establish the encrypted connection. " + ex.Message
                };
            }

            // On the TLS path the receive task starts only after the handshake, so it never reads
            // handshake bytes.
            StartDataReceivingTask();

            if (ConnectionStatusChanged != null)
                ConnectionStatusChanged(this, new ConnectionStatusEventArgs(ConnectionStatusType.Connected, "Connected"));
            return new ConnectionResult { Status = ConnectionStatusType.Connected };
        }

        /// <summary>
        /// Accepts a certificate with no policy errors, or one whose only error flag is
        /// RemoteCertificateChainErrors and whose chain statuses all appear in
        /// Config.IgnoreCertErrors. For example, a self-signed certificate reporting UntrustedRoot
        /// passes only when UntrustedRoot is listed. A name mismatch or a missing certificate is
        /// never accepted, and an empty ChainStatus satisfies All trivially.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Ignore if all are resolved
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            // Ignore if all the known error sources are in the accepted list
            if (Config.IgnoreCertErrors != null && (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None
                && chain.ChainStatus.All(error => Config.IgnoreCertErrors.Any(errorToIgnore => error.Status == errorToIgnore)))
                return true;

            // Other errors: report them
            Log.Write("DeviceCommTcpip.ValidateServerCertificate: Certificate validation failed with errors:");
            // Logs each chain status that caused the rejection; a failure with no chain statuses,
            // such as a name mismatch alone, logs only the header line.
            foreach (var error in chain.ChainStatus)
                Log.Write(string.Format("Error: '{0}', Description: '{1}'.", error.Status, error.StatusInformation.TrimEnd('\n', '\r')));

            return false;
        }

        /// <summary>
        ///     Disconnect the port
        /// </summary>
        public ConnectionResult Disconnect()
        {
            // Disconnect always runs ResetComm, even when already disconnected, and returns
            // Disconnected. It raises no ConnectionStatusChanged event itself.
            try
            {
                if (!IsConnected)
                {
                    // device was essentially closed so fall-through after warning
                    Log.Write("DeviceCommTcpip.Disconnect: Warning. Called Disconnect to already disconnected communication object.");
                }

                ResetComm();
                return new ConnectionResult { Status = ConnectionStatusType.Disconnected };
            }
            finally
            {
            }
        }

        /// <summary>
        /// Connect would also disconnect a live link on its own; the check here only makes the
        /// order explicit.
        /// </summary>
        public ConnectionResult Reconnect()
        {
            try
            {
                if (IsConnected)
                    Disconnect();

                return Connect();
            }
            finally
            {
            }
        }

        /// <summary>
        /// Sends one byte or a byte array synchronously. Problems are reported through the log and
        /// ConnectionError rather than thrown, so a caller has to subscribe to ConnectionError to
        /// learn that a send failed.
        /// </summary>
        public void SendData(object data, Func<object, bool> isImmediateResponse = null)
        {
            // Stored before any checks, so every call, even one that fails or passes null,
            // replaces the completion test left by the previous send.
            IsImmediateResponse = isImmediateResponse;

            //  Check if we have connection to send from.
            if (!IsConnected)
            {
                var message = string.Format("Trying to send bytes when disconnected. Open the connection and try again.");
                Log.Write("DeviceCommTcpip.SendData: Error. " + message);
                if (ConnectionError == null)
                    return;
                ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.InvalidState, message));
                return;
            }

            //  Make sure we can send the data type.
            byte[] bytes;
            // A boxed single byte is accepted as a one-byte array; any other type, including a
            // string or an int, is reported as InvalidConfiguration.
            if (data is byte)
            {
                bytes = new[] {(byte)data};
            }
            else
            {
                bytes = data as byte[];
                if (bytes == null)
                {
                    var message = string.Format("Unable to send the object type '{0}' to the device.", data != null ? data.GetType().Name : "null");
                    Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Error. {1}", LogPrefix, message));
                    if (ConnectionError == null)
                        return;
                    ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.InvalidConfiguration, message));
                    return;
                }
            }

            // An empty array is ignored with a warning and sends nothing.
            if (bytes.Length == 0)
            {
                Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Warning. The buffer provided to send to the COM port has 0 bytes. Ignoring request.", LogPrefix));
                return;
            }

            try
            {
                // While Flush is waiting for silence, outgoing data is dropped without any log or
                // event.
                if (FlushDataDetected != null)
                    return;

                // Socket.Send and SslStream.Write block until the data is handed to the transport;
                // the TcpClient's SendTimeout comes from Config.SendTimeout.
                if (SocketStream == null)
                    Comm.Client.Send(bytes);
                else
                    SocketStream.Write(bytes);
            }
            catch (SocketException ex)
            {
                // Socket send failures are all reported as Unexpected, whatever their socket error
                // code.
                var message = string.Format("Unable to send data, error code '{0}', socket error code '{1}', Error: '{2}'.", ex.ErrorCode, ex.SocketErrorCode, ex.Message);
                var error = ConnectionErrorType.Unexpected;

                Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Error. {1}", LogPrefix, message));
                if (ConnectionError == null)
                    return;
                ConnectionError(this, new ConnectionErrorEventArgs(error, message));
                return;
            }
            catch (ObjectDisposedException)
            {
                // Reached when the socket or stream was disposed by a concurrent reset between the
                // connection check and the write.
                var message = string.Format("Unable to send data, object disposed.");
                var error = ConnectionErrorType.InvalidState;

                Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Error. {1}", LogPrefix, message));
                if (ConnectionError == null)
                    return;
                ConnectionError(this, new ConnectionErrorEventArgs(error, message));
                return;
            }
            catch (IOException ex)
            {
                var message = string.Format("Unable to send data, IO error occurred, Error: '{0}'.", ex.Message);
                var error = ConnectionErrorType.ConnectionFailure;

                Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Error. {1}", LogPrefix, message));
                if (ConnectionError == null)
                    return;
                ConnectionError(this, new ConnectionErrorEventArgs(error, message));
                return;
            }
            catch (NotSupportedException ex)
            {
                // NotSupportedException comes from SslStream when another write is already in
                // progress.
                var message = string.Format("Unable to send data, write operation in progress, Error: '{0}'.", ex.Message);
                var error = ConnectionErrorType.InvalidState;

                Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Error. {1}", LogPrefix, message));
                if (ConnectionError == null)
                    return;
                ConnectionError(this, new ConnectionErrorEventArgs(error, message));
                return;
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException from SslStream means the handshake has not completed.
                var message = string.Format("Unable to send data, authentication has not occurred, Error: '{0}'.", ex.Message);
                var error = ConnectionErrorType.InvalidState;

                Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Error. {1}", LogPrefix, message));
                if (ConnectionError == null)
                    return;
                ConnectionError(this, new ConnectionErrorEventArgs(error, message));
                return;
            }
            catch (Exception ex)
            {
                var message = string.Format("Unable to send data, unexpected error occurred, Error: '{0}'.", ex.Message);
                var error = ConnectionErrorType.Unexpected;

                Log.Write(string.Format("{0}DeviceCommTcpip.SendData: Error. {1}", LogPrefix, message));
                if (ConnectionError == null)
                    return;
                ConnectionError(this, new ConnectionErrorEventArgs(error, message));
                return;
            }
        }

        /// <summary>Performs flush on the port buffers. Might reconnect the device.</summary>
        /// <param name="waitForSilence">If provided the flush call will wait for device/line silence before doing actual flushing.</param>
        /// <param name="resetComm">If provided the flush call will also perform reconnect to the device. This operation is usually avoided. In specail cases might be required.</param>
        public void Flush() => Flush(false);

        /// <summary>
        /// Optionally waits until the line has been quiet for Config.SilenceIntervalToFlush ms,
        /// optionally reconnects, then empties the receive buffer. Errors after the wait are
        /// logged, not thrown.
        /// </summary>
        public void Flush(bool waitForSilence, bool resetComm = false)
        {
            try
            {
                // A zero or negative silence interval skips the wait even when waitForSilence is
                // true.
                if (waitForSilence && Config.SilenceIntervalToFlush > 0)
                {
                    try
                    {
                        // Making this non-null switches the receive task, the silence callback and
                        // SendData into flush mode until the finally block clears it.
                        FlushDataDetected = new AutoResetEvent(false);

                        // Each WaitOne returns true when a chunk arrived within the interval,
                        // which restarts the wait. With a 200 ms interval and chunks at 0, 150 and
                        // 300 ms, the loop ends about 500 ms in, once a full 200 ms passes with no
                        // data.
                        do
                        {
                        } while (FlushDataDetected.WaitOne(Config.SilenceIntervalToFlush));
                    }
                    finally
                    {
                        // Nulling the field ends flush mode; the receive task reads the field into
                        // a local and tolerates ObjectDisposedException if it catches the event
                        // mid-dispose.
                        FlushDataDetected.Dispose();
                        FlushDataDetected = null;
                    }
                }

                try
                {
                    // The result of Connect is not checked here; a failed reconnect leaves the
                    // object disconnected without an error from Flush.
                    if (resetComm)
                    {
                        ResetComm();
                        Connect();
                    }

                    // Runs after any reconnect, so bytes received during the silence wait or right
                    // after reconnecting are also dropped.
                    if (ReceivedDataBuffer != null)
                        ReceivedDataBuffer.Clear();
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("{0}DeviceCommTcpip.Flush: Error. Unable to completely flush the buffers. Message: {1}", LogPrefix, ex.Message));
                }
            }
            finally
            {
            }
        }

        /// <summary>
        ///     Clear the received bytes
        /// </summary>
        /// <param name="clearBytesCount">The number of bytes that has to be removed from the receive buffer. Parameter has to be provided as int and values from 0 to int.MaxValue are supported.</param>
        public int ClearReceivedData(object clearBytesCount)
        {
            // The count must be a boxed int; a long or string is ignored with a warning and
            // nothing is removed.
            if (!(clearBytesCount is int))
            {
                Log.Write(string.Format("{0}DeviceCommTcpip.ClearReceivedData: Warning. Unable to clear received bytes, the provided type is not 'int'. The call is ignored.", LogPrefix));
                return 0;
            }

            var length = (int) clearBytesCount;
            if (length < 0)
            {
                Log.Write(string.Format("{0}DeviceCommTcpip.ClearReceivedData: Warning. Call to clear the buffer specify that {1:N0} bytes have to be cleaned, the value is invalid. The call is ignored.", LogPrefix, length));
                return 0;
            }

            // Over-large requests are clamped to the buffer size; for example a request of 25 with
            // 10 buffered removes 10. int.MaxValue is accepted as "remove everything" without the
            // warning.
            if (length > ReceivedDataBuffer.Count)
            {
                if (length != int.MaxValue)
                    Log.Write(string.Format("{0}DeviceCommTcpip.ClearReceivedData: Warning. Call to clear the buffer specify that {1:N0} bytes have to be cleaned, but the size of the buffer is {2:N0} that is less. All bytes will be cleared.",
                        LogPrefix, length, ReceivedDataBuffer.Count));
                length = ReceivedDataBuffer.Count;
            }

            // Removes from the front, the oldest bytes, so data that arrived after the consumer's
            // last DataReceived snapshot stays in place.
            return ReceivedDataBuffer.RemoveStart(length);
        }

        /// <summary>
        /// Lists the local machine's network interfaces, not remote devices, and does not depend on
        /// this instance's configuration or connection.
        /// </summary>
        public List<CommunicationChannel> DiscoverCommunicationChannels()
        {
            return new List<CommunicationChannel>(
                from ni in NetworkInterface.GetAllNetworkInterfaces()
                select new CommunicationChannel
                {
                    Id = ni.Id,
                    Name = ni.Name,
                    Description = ni.Description
                });
        }

        /// <summary>
        /// Looks up the address for a MAC address in the local ARP cache by running the arp tool.
        /// Any failure, from a missing tool to no match, yields null so the constructor can report
        /// the address as unresolvable.
        /// </summary>
        private static IPAddress GetIpFromMac(string mac)    //  e.g. 00-E0-B0-65-71-4A
        {
            try
            {
                // The output is redirected and no window is created, so the tool runs silently and
                // its text can be read back here.
                var startInfo = new ProcessStartInfo("arp", "-a");
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;

                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                        return null;

                    // ReadToEnd blocks until arp exits and closes its output.
                    var arpResults = process.StandardOutput.ReadToEnd();
                    if (arpResults == string.Empty)
                        return null;

                    // Splits on any line-ending style so each ARP entry is examined on its own.
                    var entries = Regex.Split(arpResults, @"\r\n|\r|\n");

                    // Colon-separated input becomes dash-separated to match arp's output form;
                    // matching below ignores case anyway.
                    mac = mac.Trim().ToLower().Replace(':', '-');
                    
                    foreach (var entry in entries)
                    {
                        // A substring match, so the first line containing the MAC anywhere is
                        // used.
                        if (entry.IndexOf(mac, StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            IPAddress parsedIp;
                            // The first whitespace-delimited token of a matching line is taken as
                            // its IP; if it does not parse, the search continues with later lines.
                            if (IPAddress.TryParse(new string(entry.TrimStart().TakeWhile(ch => ch != ' ').ToArray()), out parsedIp))
                                return parsedIp;
                        }
                    }

                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
