using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using DataReceivedEventArgs = DeviceFramework.CommonTypes.DataReceivedEventArgs;

namespace DeviceFramework.Communications
{
    /// <summary>
    /// The implementation of the byte-oriented BISYNC protocol
    /// for the communication with EMV payment devices.
    /// </summary>
    public class BisyncProtocol : ICommandProtocol, IDisposable
    {
        #region BisyncProtocol private members

        private ICommand _currentCommand;

        private Logger Log { get; set; }
        private IDeviceComm Comm { get; set; }
        private String LogPrefix { get; set; }
        private IBisyncProtocolConfig Config { get; set; }
        private EventTimer AckWaitTimer { get; set; }
        private EventTimer ResponseWaitTimer { get; set; }
        private BisyncControlCharacter ControlCharacters { get; set; }
        private int NakReceivedCounter { get; set; }
        private int NakSentCounter { get; set; }
        private Int32 ResponseDataSize { get; set; }
        private Stopwatch TimeSinceDataReceived { get; set; }
        private readonly Object _dataReceivedLock = new Object();
        private readonly Object _dataSendingLock = new Object();

        #endregion BisyncProtocol private members

        #region public interface

        /// <summary>
        /// The event, that used by the protocol to return the response to the caller.
        /// Should be registered by the caller class that sends commands, because
        /// response from the device cannot be associated with the command that was
        /// sent before.
        /// </summary>
        public event EvaluateResponseEventHandler EvaluateResponse;

        /// <summary>
        /// Is used by the class that implements the ICommand to synchronize (lock) the
        /// thread of calling a command in a way that causes sending commands to the device
        /// synchronously. The protocol that allows asynchronous communications does not need
        /// to have this member, but the BisyncProtocol is the command/response protocol,
        /// that is synchronous.
        /// </summary>
        public ManualResetEvent ReadyForCommand { get; private set;  }
        #endregion public interface

        #region construction and initialization

        /// <summary>
        /// Creates instances of BisyncProtocol class.
        /// </summary>
        /// <param name="comm"> 
        /// The reference to the "communication" object that inherits or implements the IDeviceComm
        /// interface. It should be already initialized and ready to be used before calling the 
        /// BisyncProtocol constructor with this parameter.
        /// </param>
        /// <param name="config">
        /// The instance of the class that implements IBisyncProtocolConfig interface.
        /// Should be already initialized and ready to be used before calling the 
        /// BisyncProtocol constructor with this parameter.
        /// </param>
        /// <param name="loggerObj">Optional parameter that allows to pass the Logger object</param>
        public BisyncProtocol(IDeviceComm comm, IBisyncProtocolConfig config, Logger loggerObj = null)
        {
            Log = loggerObj ?? Logger.ToVoid;
            ControlCharacters = new BisyncControlCharacter();
            Comm = comm;
            Config = config;
            // The log prefix puts the channel name in front of each log line so that messages from
            // several devices can be told apart.
            LogPrefix = String.IsNullOrEmpty(Comm.Channel.Name)
                        ? "BisyncProtocol."
                        : Comm.Channel.Name + ": BisyncProtocol.";
            TimeSinceDataReceived = new Stopwatch();
            // Created signaled so that callers may send at once. Reset below sets
            // CurrentCommand to null, which signals it again.
            ReadyForCommand = new ManualResetEvent(true);
            // This runs before the timers exist, so Reset must keep its null checks
            // on both timers.
            Reset();

            Comm.DataReceived += OnDataReceived;
            AckWaitTimer = new EventTimer(Config.AckWaitTimeout, OnAckWaitTimeout);
            // The interval given here is 0 because each start supplies the command's own
            // ResponseTimeout.
            ResponseWaitTimer = new EventTimer(0, OnResponseWaitTimeout);
            ValidateConfiguration();
        }

        /// <summary>
        /// Is used by the constructor to validate the initial configuration of the BisyncProtocol
        /// object passed as IBisyncProtocolConfig parameter during construction.
        /// Throws "ArgumentException" if a config property that is found to be invalid.
        /// </summary>
        public void ValidateConfiguration()
        {
            const String callerInfo = "BisyncProtocol unable to instantiate the object, ";

            if (Comm == null)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IDeviceComm communication object is null.");
            }

            if (Config == null)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig configuration object is null.");
            }

            if (Config.AckWaitTimeout < 0)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig.AckWaitTimeout cannot be a negative value.");
            }

            if (Config.ResponseTimeout < 0)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig.ResponseTimeout cannot be a negative value.");
            }

            if (Config.AckSendDelay < 0)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig.AckSendDelay cannot be a negative value.");
            }

            if (Config.NakSendDelay < 0)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig.NakSendDelay cannot be a negative value.");
            }

            if (Config.CommandDelay < 0)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig.CommandDelay cannot be a negative value.");
            }

            // Zero passes this check. With zero, the first NAK received rejects the command
            // without a resend.
            if (Config.NakReceivedCountToError < 0)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig.NakReceivedCountToError is invalid the value should be greater " +
                    "than 0.");
            }

            // Unlike NakReceivedCountToError, zero is rejected here, so at least one NAK can be
            // sent before a command fails.
            if (Config.NakSentCountToError <= 0)
            {
                throw new ArgumentException(callerInfo +
                    "the provided IBisyncProtocolConfig.NakSentCountToError is invalid the value should be greater " +
                    "than 0.");
            }

            // The length prefix is at most 4 bytes, which is the size of an Int32 packet length.
            if (Config.PacketLengthSize < 0 || Config.PacketLengthSize > 4)
            {
                throw new ArgumentException(String.Format(callerInfo +
                    "the provided IBisyncProtocolConfig.PacketLengthSize is '{0}', that is invalid, it should be in a range 0-4.",
                    Config.PacketLengthSize));
            }
        }

        /// <summary>
        /// Disposes allocated resources and the BisyncProtocol object.
        /// </summary>
        public void Dispose()
        {
            Comm.DataReceived -= OnDataReceived;

            if (AckWaitTimer != null)
                AckWaitTimer.Dispose();

            if (ResponseWaitTimer != null)
                ResponseWaitTimer.Dispose();

            if (ReadyForCommand != null)
                ReadyForCommand.Dispose();
        }
        #endregion construction and initialization

        #region Communication with caller

        /// <summary>
        /// Is used to send a command to the device. ICommand.CommandData provided
        /// to the method in the command argument will be sent. Command processing
        /// and a response from the device will be reported to the caller with
        /// ICommand.OnCommandSent callback function.
        /// </summary>
        /// <param name="command">An object that implements ICommand interface</param>
        public void SendCommand(ICommand command)
        {
            // Only one command may be in flight at a time. A second one throws until the current
            // one is finalized or reset.
            if (this.CurrentCommand != null)
            {
                Log.Write(LogPrefix + "SendCommand: Error. The processing of the current command is not finished, cannot accept the new one.");
                throw new ApplicationException("Unable to accept more commands till the current command is not finished processing.");
            }

            this.CurrentCommand = command;

            SendCurrentCommand();
        }
        #endregion Communication with caller

        #region Communication with the device

        /// <summary>
        /// Is used to send the current command to the device, waiting for the configured
        /// command delay counted from the last received data.
        /// </summary>
        private void SendCurrentCommand()
        {
            // Sending is serialized so that a NAK-triggered resend and a new command never
            // interleave on the wire.
            lock (_dataSendingLock)
            {
                if (this.CurrentCommand == null)
                    return;

                if (this.CurrentCommand.CommandData == null)
                    return;

                Byte[] msg = PackMessage((Byte[])this.CurrentCommand.CommandData);

                // The command delay is counted from the last data received or sent. For example,
                // with CommandDelay 100 and 30 ms elapsed, the send waits 70 ms. Before the
                // stopwatch has ever run, there is no wait.
                int timeInt = (Int32)TimeSinceDataReceived.ElapsedMilliseconds;
                int delay = Config.CommandDelay - timeInt;
                if (TimeSinceDataReceived.IsRunning)
                {
                    if (delay > 0)
                    {
                        using (var task2 = Task.Delay(delay))
                            task2.Wait();
                    }
                }
                
                // This is the smallest reply expected, one control byte plus the length prefix.
                // For example, PacketLengthSize 2 gives 3 bytes, and the predicate given to
                // SendData is met once that many bytes are buffered.
                Int32 ctrlMsgSize = Config.PacketLengthSize + 1;
                // Holding the AckWaitTimer lock across the send, the Start and the sent mark keeps
                // OnDataReceived from seeing a stopped timer or an unsent command when the ACK and
                // the response arrive immediately.
                lock (this.AckWaitTimer)
                {
                    Comm.SendData(msg, data => ((LockingList<Byte>)data).Count >= ctrlMsgSize);
                    TimeSinceDataReceived.Restart();
                    AckWaitTimer.Start();

                    // This null check covers the case where CurrentCommand has been cleared by the
                    // time the send completes.
                    if (this.CurrentCommand != null)
                        this.CurrentCommand.OnCommandSent();
                }
            }
        }
        #endregion Communication with the device

        #region device response processing 

        /// <summary>
        /// Should be called from outside classes that can make the protocol considered
        /// as ready for resending the command in case if its current processing has been
        /// failed with errors.
        /// </summary>
        public void Reset()
        {
            // Both locks are taken so that no send or receive handling runs while the state is
            // being cleared.
            lock (_dataSendingLock)
                lock (_dataReceivedLock)
                {
                    // Pending buffered data from the old exchange is flushed so that it is not
                    // parsed against the next command.
                    Comm.Flush();

                    if (AckWaitTimer != null)
                        AckWaitTimer.Stop(true);

                    if (ResponseWaitTimer != null)
                        ResponseWaitTimer.Stop(true);

                    this.CurrentCommand = null;
                    this.NakReceivedCounter = 0;
                    this.NakSentCounter = 0;
                    this.ResponseDataSize = 0;
                }
        }

        /// <summary>
        /// Is called when the device has responded to the command.
        /// Expects a byte-array format in the data provided. 
        /// </summary>
        /// <param name="sender">not used by the method</param>
        /// <param name="ea">Event argument</param>
        private void OnDataReceived(Object sender, DataReceivedEventArgs ea)
        {
            // TryEnter drops this event instead of waiting if another receive or a timeout handler
            // is already running.
            if(!Monitor.TryEnter(_dataReceivedLock))
                return;

            try
            {
                if (ea == null)
                {
                    Log.Write(LogPrefix + "OnDataReceived: Error. Unable to receive binary data. " +
                              "The event arguments is 'null', but it should be a DataReceivedEventArgs object. Returning.");
                    return;
                }

                Byte[] data = ea.ReceivedData as Byte[];
                if (data == null)
                {
                    Log.Write(String.Format(LogPrefix + "OnDataReceived: Error. Unable to receive binary data. " +
                                            "The data is of the type '{0}', but the only supported type is 'byte[]'. Returning",
                                            (ea.ReceivedData != null ? ea.ReceivedData.GetType().Name : "null")));
                    return;
                }
                // A receive restarts the stopwatch used by the command and NAK delays.
                TimeSinceDataReceived.Restart();

                // Anything shorter than one control message (length prefix + 1) is ignored.
                if (data.Length < Config.PacketLengthSize + 1)
                    return;

                /**
                * In this Monitor(AckWaitTimer) only the first thread that looks at the AckWaitTimer under 
                * lock will be allowed to continue running, and the other threads will wait their turn. 
                */
                lock (AckWaitTimer)
                {
                    if (this.AckWaitTimer.IsStarted)
                    {
                        // The timer is stopped before parsing so that a concurrent
                        // OnAckWaitTimeout sees it as not started and ignores itself.
                        this.AckWaitTimer.Stop(true);

                        ControlMessageResult retResult = ProcessReceivedControlMessage(data);
                        // The ACK and the response can arrive in one chunk. For example, with no
                        // prefix, ACK STX a ETX LRC leaves 4 bytes to unpack as the response.
                        int remainingAmount = data.Length - retResult.UsedBytes;

                        if (retResult.ResultCode == ControlMessageResult.Code.Success)
                        {
                            if (remainingAmount == 0)
                                return;
                            data = data.SubArray(retResult.UsedBytes);
                        }
                        else
                        {
                            this.ProcessResponseError("OnDataReceived", CommandStatusType.InvalidResponse, "The control message received from the device cannot be parsed.");
                            return;
                        }
                    }
                }
                // Any response data, valid or not, stops the wait for a response; a packet that is
                // still arriving starts it again below.
                if (this.ResponseWaitTimer.IsStarted)
                    this.ResponseWaitTimer.Stop(true);

                UnpackedData unpackedData = this.UnpackMessage(data);

                switch (unpackedData.Result)
                {
                    case UnpackResult.Success:
                        {
                            if (this.EvaluateResponse == null)
                                return;

                            // The whole chunk size is stored so that ProcessResponseEvaluation can
                            // clear exactly these bytes from the Comm buffer.
                            this.ResponseDataSize = data.Length;

                            // A response to a command not yet marked as sent is acknowledged and
                            // closed at once without being evaluated.
                            if (this.CurrentCommand != null && !this.CurrentCommand.IsCommandSent)
                            {
                                this.OnResponseAccepted(true);
                                return;
                            }

                            this.EvaluateResponse(this,
                                new EvaluateResponseEventArgs(this.CurrentCommand, unpackedData.Data));
                            break;
                        }

                    case UnpackResult.LrcMismatch:
                    case UnpackResult.EtxIsAbsent:
                        {
                            // Without a length prefix, a bad LRC or missing ETX may only mean the
                            // packet is still arriving, so the code waits for more data, with the
                            // response wait started again so that a packet that never completes
                            // times out. With a prefix, the length was already satisfied, so the
                            // packet is treated as invalid.
                            if (this.Config.PacketLengthSize == 0)
                            {
                                if (this.CurrentCommand != null && this.CurrentCommand.ResponseTimeout != 0)
                                    this.ResponseWaitTimer.Start(this.CurrentCommand.ResponseTimeout);
                                return;
                            }

                            this.ProcessInvalidResponse(CommandStatusType.InvalidResponse);
                            break;
                        }

                    case UnpackResult.DataTooShort:
                        {
                            // The packet is still arriving; the response wait is started again
                            // so that one that never completes times out.
                            if (this.CurrentCommand != null && this.CurrentCommand.ResponseTimeout != 0)
                                this.ResponseWaitTimer.Start(this.CurrentCommand.ResponseTimeout);
                            break;
                        }

                    case UnpackResult.InvalidPacket:
                    case UnpackResult.StxIsAbsent:
                        {
                            this.ProcessInvalidResponse(CommandStatusType.InvalidResponse);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                ProcessResponseError("OnDataReceived", CommandStatusType.InternalFailure,
                    String.Format("An exception have occured while processing the received data. Message: '{0}'.", e.Message));
            }
            finally
            {
                Monitor.Exit(_dataReceivedLock);
            }
        }

        /// <summary>
        /// Parses a received control message.
        /// </summary>
        /// <param name="data">data containing the message</param>
        /// <returns>Instance of ControlMessageResult structure containing information about the message</returns>
        private ControlMessageResult ProcessReceivedControlMessage(Byte[] data)
        {
            // One byte is used for the ACK or NAK character, and the length prefix is added below
            // when configured.
            Int32 usedBytes = 1;

            if (Config.PacketLengthSize != 0)
            {
                PacketLengthValidation retValue = ValidateAndRemoveLength(data);
                if (retValue.Result != UnpackResult.Success)
                {
                    Log.Write(String.Format(LogPrefix + "ProcessReceivedControlMessage: Error. Packet validation of the control ACK/NAK message " +
                                            "failed with the error code: '{0}'.", retValue.Result));
                    Comm.Flush();
                    // NotEnoughData is not Success, so the caller finalizes the command as
                    // InvalidResponse.
                    return new ControlMessageResult() {ResultCode = ControlMessageResult.Code.NotEnoughData};
                }

                data = retValue.Data;
                // A control message carries exactly one byte after its length prefix.
                if (data.Length != 1)
                {
                    Log.Write(String.Format(LogPrefix +
                                            "ProcessReceivedControlMessage: Error. The control message data size must be 1 byte, but it is {0} bytes.",
                        data.Length));
                    return new ControlMessageResult() {ResultCode = ControlMessageResult.Code.WrongSize};
                }
                usedBytes += Config.PacketLengthSize;
            }

            if (data[0] == ControlCharacters.ACK)
            {
                // The response wait starts only for commands that expect a response and have a
                // nonzero timeout. With a timeout of 0 the protocol waits indefinitely.
                if (this.CurrentCommand.IsCommandWithResponse && this.CurrentCommand.ResponseTimeout != 0)
                    ResponseWaitTimer.Start(this.CurrentCommand.ResponseTimeout);

                this.Comm.ClearReceivedData(usedBytes);

                CurrentCommand.OnDeviceReceivedCommand();

                // A command without a response is complete on ACK, and the protocol resets for the
                // next command.
                if (!this.CurrentCommand.IsCommandWithResponse)
                {
                    var item = this.CurrentCommand;
                    Reset();
                    item.SetFinalized(CommandStatusType.Completed, null);
                }

                return new ControlMessageResult()
                {
                    ResultCode = ControlMessageResult.Code.Success,
                    UsedBytes = usedBytes
                };
            }

            if (data[0] == ControlCharacters.NAK)
            {
                Comm.ClearReceivedData(usedBytes);
                ++this.NakReceivedCounter;
                // With NakReceivedCountToError 3, the first two NAKs trigger resends and the third
                // finalizes the command as Rejected.
                if (this.NakReceivedCounter < this.Config.NakReceivedCountToError)
                {
                    this.SendCurrentCommand();
                }
                else
                {
                    var item = this.CurrentCommand;
                    this.Reset();
                    item.SetFinalized(CommandStatusType.Rejected,
                        String.Format("The maximum count of {0} NAKs received to the command retries has been reached", Config.NakReceivedCountToError));
                }

                return new ControlMessageResult()
                {
                    ResultCode = ControlMessageResult.Code.Success,
                    UsedBytes = usedBytes
                };
            }

            return new ControlMessageResult() {ResultCode = ControlMessageResult.Code.Invalid};
        }

        /// <summary>
        /// Is called when the timeout interval that the protocol waits for the device to return
        /// response exceeded. If the response is optional, completes the command. Otherwise
        /// processes the missing response as invalid, which sends NAK to the device or, if
        /// NakSentCountToError value was reached, finalizes the command.
        /// </summary>
        /// <param name="signaledTime">The time when the timer had exceeded its timeout.</param>
        private void OnResponseWaitTimeout(DateTime signaledTime)
        {
            if (!Monitor.TryEnter(_dataReceivedLock))
                return;

            try
            {
                // The timer can fire after a reset has already cleared the command.
                if (this.CurrentCommand == null)
                {
                    Log.Write(
                        LogPrefix + "OnResponseWaitTimeout: Warning. OnResponseWaitTimeout timer event when CurrentCommand is null. Timer event is ignored.");
                    return;
                }

                if (!ResponseWaitTimer.IsStarted)
                {
                    Log.Write(LogPrefix + "OnResponseWaitTimeout: Warning. Response wait timer " +
                        "timeout, but the system couldn't process the event before the timer was stopped. " +
                        "This could be an indication of that the response wait timeout need to be adjusted. " +
                        "Timer event is ignored.");
                    return;
                }

                ResponseWaitTimer.Stop(true);
                // When a response is optional, a timeout counts as successful completion.
                if (this.CurrentCommand.IsResponseOptional)
                {
                    ProcessResponseError("OnResponseWaitTimeout", CommandStatusType.Completed, "Completed without response.");
                    return;
                }
                this.ProcessInvalidResponse(CommandStatusType.NoResponse);
            }
            finally
            {
                Monitor.Exit(_dataReceivedLock);
            }
        }
        
        /// <summary>
        /// Is called when the device has responded to the command with the invalid response.
        /// </summary>
        /// <param name="responseCode">Status code send with the response</param>
        private void ProcessInvalidResponse(CommandStatusType responseCode)
        {
            Comm.Flush();
            // With NakSentCountToError 3, up to three NAKs are sent. The next invalid or missing
            // response finalizes the command with the given code.
            if (this.NakSentCounter >= this.Config.NakSentCountToError)
            {
                ProcessResponseError("ProcessInvalidResponse", responseCode, "Timed out while waiting response from the device.");
                return;
            }

            if (Config.NakSendDelay != 0)
            {
                // The delay is counted from the last received data plus the read timeout. For
                // example, with NakSendDelay 200, 50 ms elapsed and DataReadTimeout 100, the wait
                // is 50 ms.
                int time = (Int32) TimeSinceDataReceived.ElapsedMilliseconds + Comm.DataReadTimeout;
                if (time < Config.NakSendDelay)
                {
                    using (var task = Task.Delay(Config.NakSendDelay - time))
                        task.Wait();
                }
            }

            Comm.SendData(PrependPacketLength(new[] { ControlCharacters.NAK }));
            this.NakSentCounter++;
            // After each NAK the response wait restarts so that the device's retransmission is
            // timed as well.
            if (this.CurrentCommand.ResponseTimeout != 0)
                this.ResponseWaitTimer.Start(this.CurrentCommand.ResponseTimeout);
        }
        
        /// <summary>
        /// Is called to process response error internally then result it to the currents command caller.
        /// </summary>
        /// <param name="callerName">Name of the method calling internally.</param>
        /// <param name="responseCode">Status code send with the response</param>
        /// <param name="message">Message to the caller.</param>
        private void ProcessResponseError(String callerName, CommandStatusType responseCode, String message)
        {
            var item = this.CurrentCommand;
            this.Reset();
            if (item != null)
                item.SetFinalized(responseCode, message);
        }
        
        /// <summary>
        /// Is called when the ACK timeout interval, that is counted from the moment when 
        /// the command has been sent to the device, exceeded.
        /// Resets the protocol and finalizes the current command with the no response code.
        /// </summary>
        /// <param name="signaledTime">The time when the timer exceeded its timeout.</param>
        private void OnAckWaitTimeout(DateTime signaledTime)
        {
            if (!Monitor.TryEnter(_dataReceivedLock))
                return;

            try
            {
                if (this.CurrentCommand == null)
                {
                    Log.Write(LogPrefix + "OnAckWaitTimeout: Warning. OnAckWaitTimeout timer event when " +
                        "CurrentCommand is null. Timer event is ignored.");
                    return;
                }

                if (!AckWaitTimer.IsStarted)
                {
                    Log.Write(LogPrefix + "OnAckWaitTimeout: Warning. ACK wait timer timeout, but the " +
                        "system couldn't process the event before the timer was stopped. " +
                        "This could be an indication of that the ACK wait timeout need to be adjusted. " +
                        "Timer event is ignored.");
                    return;
                }

                AckWaitTimer.Stop(true);
                Comm.Flush();

                // The command is kept before the reset clears it. It is finalized after the reset,
                // so its callback sees a protocol ready for the next command.
                var item = this.CurrentCommand;
                Reset();

                if (item != null)
                    item.SetFinalized(CommandStatusType.NoResponse, "No response from the device, ACK waiting timeout.");
            }
            finally 
            {
                Monitor.Exit(_dataReceivedLock);
            }
        }

        /// <summary>
        /// This method should be called from outside when the device response evaluated and
        /// found to be correct and ACK should be sent to the device.
        /// </summary>
        /// <param name="isFinal">When set to true indicates that the command had been completed after this ACK</param>
        public void OnResponseAccepted(bool isFinal)
        {
            this.ProcessResponseEvaluation(ControlCharacters.ACK, isFinal, Config.AckSendDelay);
        }

        /// <summary>
        /// This method should be called from outside when the device response evaluated and
        /// found to be incorrect and NAK should be sent to the device.
        /// </summary>
        /// <param name="isFinal">When set to true, an ACK will be sent to the device and the command
        /// will be completed, otherwise a NAK will be sent to the device.</param>
        public void OnResponseRejected(bool isFinal)
        {
            // A final rejection still sends ACK, which ends the exchange with the device. Only a
            // non-final rejection sends NAK to ask for a resend.
            this.ProcessResponseEvaluation(isFinal ? ControlCharacters.ACK : ControlCharacters.NAK, isFinal, Config.NakSendDelay);
        }

        /// <summary>
        /// Is called from within the OnResponseAccepted anbd OnResponseRejected methods.
        /// Is used to send a response control character to the device as a response to its evaluation,
        /// clear the buffer used for response data, and reset the protocol if the command is final.
        /// </summary>
        /// <param name="respChar">
        /// Byte that represents  response evaluation result like ACK or NAK that need to be sent to the device
        /// </param>
        /// <param name="isFinal">
        /// Indicates that the current command processing completed and the protocol ready for new commands.
        /// </param>
        /// <param name="respCharDelay">
        /// Contains the millisecond value of the delay that have to be done before device received
        /// a response character message.
        /// </param>
        private void ProcessResponseEvaluation(Byte respChar, Boolean isFinal, Int32 respCharDelay)
        {
            // The received response bytes are removed from the Comm buffer so that they are not
            // parsed again with the next data.
            if (ResponseDataSize != 0)
                Comm.ClearReceivedData(ResponseDataSize);
            else
                Log.Write(LogPrefix + "ProcessResponseEvaluation: Error. The size of bytes to clear in Comm buffer is zero. Something went wrong.");

            if (respCharDelay != 0)
            {
                // The read timeout already spent is subtracted. For example, with a delay of 100
                // and DataReadTimeout 30, the wait is 70 ms.
                int delay = respCharDelay - Comm.DataReadTimeout;
                if (delay > 0)
                {
                    using (var task = Task.Delay(delay))
                        task.Wait();
                }
            }

            try
            {
                Comm.SendData(PrependPacketLength(new[] {respChar}));
            }
            catch (Exception e)
            {
                // The protocol is not reset on a send failure, so the command stays current.
                Log.Write(String.Format(LogPrefix + "ProcessResponseEvaluation: Error. An exception occured while trying to send data. SendData should not throw exceptions. Message: '{0}'.", e.Message));
                return;
            }

            // Short of the final answer, a NAK counts like the protocol's own, and the wait for
            // the next response starts again.
            if (!isFinal)
            {
                if (respChar == ControlCharacters.NAK)
                    this.NakSentCounter++;
                if (this.CurrentCommand != null && this.CurrentCommand.ResponseTimeout != 0)
                    this.ResponseWaitTimer.Start(this.CurrentCommand.ResponseTimeout);
                return;
            }

            Reset();
        }

        /// <summary>
        /// Removes control characters from the data.
        /// Calculates LRC and validates it with the LRC calculated for the pure data.
        /// </summary>
        /// <param name="data">Data containing control characters, LRC and payload</param>
        /// <returns>An instance of UnpackedStruct containing unpacked data and additional information</returns>
        private UnpackedData UnpackMessage(Byte[] data)
        {
            // The minimum frame is STX, ETX and LRC, plus the prefix. For example,
            // PacketLengthSize 2 requires at least 5 bytes.
            Int32 commExtraSize = (Config.PacketLengthSize == 0 ? 3 : Config.PacketLengthSize + 3);
            if (data.Length < commExtraSize)
                return new UnpackedData() {Result = UnpackResult.DataTooShort};

            bool isLengthValidated = false;
            if (Config.PacketLengthSize != 0)
            {
                PacketLengthValidation packetLengthResult = ValidateAndRemoveLength(data);
                if (packetLengthResult.Result != UnpackResult.Success)
                    return new UnpackedData() { Result = packetLengthResult.Result };

                data = packetLengthResult.Data;
                isLengthValidated = true;
            }

            if (data[0] != ControlCharacters.STX)
                return new UnpackedData() {Result = UnpackResult.StxIsAbsent, LengthValidated = isLengthValidated};

            // The frame ends with ETX and then one LRC byte, so ETX must be the second-to-last
            // byte.
            if (data[(Int32) (data.Length - 2)] != ControlCharacters.ETX)
                return new UnpackedData() {Result = UnpackResult.EtxIsAbsent, LengthValidated = isLengthValidated};

            // For the frame STX a b ETX LRC (5 bytes), the LRC base is a b when neither STX nor
            // ETX is included, and STX a b ETX when both are.
            Int32 skipLast = 3;

            if (Config.LrcBaseIncludeStx)
                skipLast--;

            if (Config.LrcBaseIncludeEtx)
                skipLast--;

            IEnumerable<byte> dataForLrc = Config.LrcBaseIncludeStx ? (IEnumerable<byte>)data : data.Skip(1);

            Byte calculatedLrc = ComputeLrc(dataForLrc.Take(data.Length - skipLast).ToArray());

            if (data[(Int32) (data.Length - 1)] != calculatedLrc)
                return new UnpackedData() {Result = UnpackResult.LrcMismatch, LengthValidated = isLengthValidated};

            return new UnpackedData()
            {
                Result = UnpackResult.Success,
                Data = data.Skip(1).Take(data.Length - 3).ToArray(),
                BytesUsed = data.Length,
                LengthValidated = isLengthValidated
            };
        }

        /// <summary>
        /// Adds control characters and LRC to the data.
        /// </summary>
        /// <param name="data">Data to convert</param>
        /// <returns>Data containing control characters, LRC and payload</returns>
        private Byte[] PackMessage(Byte[] data)
        {
            if (data == null)
            {
                data = new Byte[0];
                Log.Write(LogPrefix + "PackMessage: Warning. The data to pack is null, an empty array will be used instead.");
            }

            // Which of STX and ETX count toward the LRC is set by config. Markers left out of the
            // LRC base are added after the LRC is computed, so the frame is always STX data ETX
            // LRC.
            Byte[] dataForLrc = data;

            if (!Config.IsExcludeSendingStxEtx)
            {
                dataForLrc = Config.LrcBaseIncludeStx
                    ? new Byte[] {ControlCharacters.STX}.Concat(data).ToArray()
                    : data;
                dataForLrc = Config.LrcBaseIncludeEtx
                    ? dataForLrc.Concat(new Byte[] {ControlCharacters.ETX}).ToArray()
                    : dataForLrc;
            }

            // When IsExcludeSendingLrc is set, no LRC byte is appended, and this 0 is never sent.
            Byte computedLrc = 0;

            if (!Config.IsExcludeSendingLrc)
                computedLrc = ComputeLrc(dataForLrc);

            if (!Config.IsExcludeSendingStxEtx)
            {
                if (!Config.LrcBaseIncludeStx)
                    dataForLrc = new Byte[] { ControlCharacters.STX }.Concat(dataForLrc).ToArray();
                if (!Config.LrcBaseIncludeEtx)
                    dataForLrc = dataForLrc.Concat(new Byte[] { ControlCharacters.ETX }).ToArray();
            }

            if (!Config.IsExcludeSendingLrc)
                dataForLrc = dataForLrc.Concat(new[] { computedLrc }).ToArray();

            return (Config.PacketLengthSize != 0 ? PrependPacketLength(dataForLrc) : dataForLrc);
        }

        /// <summary>
        /// Validates a valid packet length field configured to be used with the protocol.
        /// </summary>
        /// <param name="data">data containing the packet with a length field preceding the payload</param>
        /// <returns>Instance of PacketLengthValidation structure containing the validation result</returns>
        private PacketLengthValidation ValidateAndRemoveLength(Byte[] data)
        {
            if (data == null)
                return new PacketLengthValidation() { Result = UnpackResult.InvalidPacket };

            // The length field is read big-endian with leading zero bytes dropped. For example, 00
            // 05 gives 5.
            Byte[] lengthFieldData = data.Take(Config.PacketLengthSize).SkipWhile(bt => bt == 0).ToArray();
            if(lengthFieldData.Length > 4)
                return new PacketLengthValidation() { Result = UnpackResult.InvalidPacket };

            Int32 packetLengthValue = lengthFieldData.Aggregate(0, (current, next) => (current << 8) | next);
            // A declared length may be shorter than the bytes present. The extra bytes are cut
            // off, and a longer declared length reports DataTooShort.
            bool isValid = packetLengthValue <= (data.Length - Config.PacketLengthSize);
            return (isValid
                ? new PacketLengthValidation()
                {
                    Result = UnpackResult.Success,
                    Data = data.Skip(Config.PacketLengthSize).Take(packetLengthValue).ToArray()
                }
                : new PacketLengthValidation()
                {
                    Result = UnpackResult.DataTooShort
                });
        }


        /// <summary>
        /// Adds a packet length field that used in CI5.
        /// Cannot work if the packet length needs more space than allocated.
        /// </summary>
        /// <param name="data">data packet byte array</param>
        /// <returns>data packet byte-array with the length field prepended</returns>
        private Byte[] PrependPacketLength(Byte[] data)
        {
            if (Config.PacketLengthSize == 0)
                return data;

            // BitConverter gives little-endian bytes on the usual platforms, so they are reversed
            // to big-endian and stripped of leading zeros. For example, a length of 5 with size 2
            // becomes 00 05, while 300 needs 01 2C and overflows a 1-byte field.
            Byte[] lengthBuffer = BitConverter.GetBytes(data.Length).Reverse().SkipWhile(bt => bt == 0).ToArray();
            if (lengthBuffer.Length > Config.PacketLengthSize)
            {
                throw new OverflowException(String.Format("The packet length is '0x{0}' that is {1} bytes, " +
                    "this value does not fit in the length field of {2} bytes",
                    (BitConverter.ToString(lengthBuffer).Replace("-", "")), lengthBuffer.Length, Config.PacketLengthSize));
            }
            if (lengthBuffer.Length < Config.PacketLengthSize)
                lengthBuffer = Enumerable.Repeat((Byte)0, (Config.PacketLengthSize - lengthBuffer.Length)).Concat(lengthBuffer).ToArray();

            return lengthBuffer.Concat(data).ToArray();
        }

        /// <summary>
        /// Calculates an LRC for the data.
        /// </summary>
        /// <param name="data">Data to calculate LRC for</param>
        /// <returns>Calculated LRC</returns>
        private static Byte ComputeLrc(Byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data", "Unable to calculate LRC, the provided data is 'null'");

            // The LRC is the XOR of all bytes. For example, 01 02 gives 03, and an empty array
            // gives 0.
            return data.Aggregate<Byte, Byte>(0, (x, y) => (Byte)(x ^ y));
        }

        #region helpers

        public struct UnpackedData
        {
            public UnpackResult Result { get; set; }
            public Byte[] Data { get; set; }
            public Int32 BytesUsed { get; set; }
            /// <summary>
            /// Indicates if the packet length field, if any, has been validated and consumed or extracted.
            /// </summary>
            public Boolean LengthValidated { get; set; }

            /// <summary>
            /// Mostly for debugging purposes. Creates a human-readable representation of the unpacked data.
            /// </summary>
            /// <returns>text with a content of the instance result fields</returns>
            public override String ToString()
            {
                return String.Format("UnpackResult: {0}, BytesUsed: {1:N0}, LengthValidated: {2}, Unpacked Data: {3}",
                    Result,
                    BytesUsed,
                    LengthValidated,
                    Data != null ? BitConverter.ToString(Data).Replace('-', ' ') : "null");
            }
        }

        public struct PacketLengthValidation
        {
            public UnpackResult Result { get; set; }
            public Byte[] Data { get; set; }
        }

        private struct ControlMessageResult
        {
            public Code ResultCode { get; set; }
            public Int32 UsedBytes { get; set; }

            public enum Code
            {
                Success = 0,
                NotEnoughData,
                WrongSize,
                Invalid
            }
        }

        public class BisyncControlCharacter
        {
            public Byte STX;
            public Byte ETX;
            public Byte ACK;
            public Byte NAK;

            public BisyncControlCharacter()
            {
                STX = 0x02;
                ETX = 0x03;
                ACK = 0x06;
                NAK = 0x15;
            }
        }

        public enum UnpackResult
        {
            Success = 0,
            DataTooShort,
            StxIsAbsent,
            EtxIsAbsent,
            LrcMismatch,
            InvalidPacket
        }
        #endregion helpers

        /// <summary>
        /// The command that is currently processed by the protocol. Setting it to null
        /// signals the ReadyForCommand event, otherwise the event is reset.
        /// </summary>
        private ICommand CurrentCommand
        {
            get { return _currentCommand; }
            // Every assignment updates ReadyForCommand, so callers blocked on it wake only when
            // the command is cleared.
            set
            {
                _currentCommand = value;
                // The null check is for assignments made before ReadyForCommand has been created.
                if (this.ReadyForCommand == null)
                    return;
                if (_currentCommand == null)
                    ReadyForCommand.Set();
                else
                    ReadyForCommand.Reset();
            }
        }
        #endregion device response processing
    }
}
