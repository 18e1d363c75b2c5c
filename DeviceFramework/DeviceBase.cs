/*
 * A derived device API calls ProcessCommand, which builds the command through the parser, hands it
 * to the queue and awaits one shared reset event. That event is set by the command's Finalized
 * event, by a connection error or lost status while a wait is pending, or by the cancellation
 * token, which finalizes the command. The Comm handlers write IsConnectionError and ErrorMessage.
 * ProcessCommand reads them before sending and after each wait to decide on its single reconnect.
 * Queue messages the device sends on its own are re-raised with this object as sender, and Dispose
 * detaches every handler the constructors attached.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using FenviLin;
using NorlaZa;

namespace DeviceFramework
{
    /// <summary>
    /// The device-independent half of a device API: it holds the communication stack (comm, command
    /// protocol, parser and command queue), sends commands through the queue and waits for them to be
    /// finalized, reconnects once on a lost connection, and re-raises the unsolicited messages.
    /// A device API derives from it and implements the IDeviceApi members.
    /// </summary>
    public abstract class DeviceBase : IDeviceApi
    {
        protected Logger Log { get; private set; }
        protected Configuration Config { get; private set; }
        protected IDeviceComm Comm { get; private set; }
        protected List<MessageTemplate> MessageTemplates { get; private set; }
        protected IDeviceProtocolParser BinaryParser { get; private set; }
        protected ICommandProtocol CommandProtocol { get; private set; }
        protected ICommandQueue CmdQueue { get; private set; }

        /// <summary>
        /// Used to block the async command until it is finalized.
        /// </summary>
        private AsyncAutoResetEvent CommandFinalizedEvent { get; set; }

        protected bool IsConnectionError { get; private set; }
        protected string ErrorMessage { get; private set; }

        /// <summary>
        /// Raised for every message the device sends on its own (not a response to a command).
        /// </summary>
        public event ResponseMessageHandler UnsolicitedMessage;

        /// <summary>
        /// Chains to the comm constructor with the configured comm and only then stores Config. The
        /// other constructor leaves Config null, which ProcessCommand treats as automatic reconnect
        /// allowed.
        /// </summary>
        protected DeviceBase(Configuration config, List<MessageTemplate> messageTemplates, IDeviceProtocolParser deviceProtocolParser,
            ICommandProtocol commandProtocol, ICommandQueue commandQueue, Logger log)
            : this(config.CommConfig.Comm, messageTemplates, deviceProtocolParser, commandProtocol, commandQueue, log)
        {
            Config = config;
        }

        protected DeviceBase(IDeviceComm comm, List<MessageTemplate> messageTemplates, IDeviceProtocolParser deviceProtocolParser,
            ICommandProtocol commandProtocol, ICommandQueue commandQueue, Logger log)
        {
            // Logger.ToVoid stands in for a null log, so Log can be used everywhere without null
            // checks.
            Log = log ?? Logger.ToVoid;
            MessageTemplates = messageTemplates;
            BinaryParser = deviceProtocolParser;
            CommandProtocol = commandProtocol;
            CmdQueue = commandQueue;
            // The event is created before the Comm handlers are attached, because both handlers
            // call IsWaiting and Set on it.
            CommandFinalizedEvent = new AsyncAutoResetEvent("CommandFinalizedEvent", Log);
            Comm = comm;
            Comm.ConnectionError += OnConnectionError;
            Comm.ConnectionStatusChanged += OnConnectionStatusChanged;
            // The starting state comes from the link itself, so a first ProcessCommand on a closed
            // link goes straight to Reconnect.
            IsConnectionError = !Comm.IsConnected;
            if (IsConnectionError)
                ErrorMessage = "Disconnected.";
            CmdQueue.UnsolicitedMessage += OnUnsolicitedMessageReceived;
        }

        /// <summary>
        /// Detaches the three handlers and disposes the queue and protocol when they are
        /// disposable. Comm itself is not disposed here.
        /// </summary>
        public virtual void Dispose()
        {
            if (Comm != null)
            {
                Comm.ConnectionError -= OnConnectionError;
                Comm.ConnectionStatusChanged -= OnConnectionStatusChanged;
            }
            if (CmdQueue != null)
                CmdQueue.UnsolicitedMessage -= OnUnsolicitedMessageReceived;
            (CmdQueue as IDisposable)?.Dispose();
            (CommandProtocol as IDisposable)?.Dispose();
        }

        private void OnUnsolicitedMessageReceived(object sender, ResponseMessageEventArgs e)
        {
            UnsolicitedMessage?.Invoke(this, e);
        }

        /// <summary>
        /// Connected clears the error state. Any other status sets it only on the first change to
        /// an error. A message already stored by OnConnectionError is therefore kept, and a pending
        /// wait is released only once.
        /// </summary>
        private void OnConnectionStatusChanged(object sender, ConnectionStatusEventArgs ea)
        {
            if (ea.StatusType == ConnectionStatusType.Connected)
            {
                IsConnectionError = false;
                ErrorMessage = null;
            }
            else if (!IsConnectionError)
            {
                IsConnectionError = true;
                ErrorMessage = !string.IsNullOrEmpty(ea.Message) ? ea.Message : "Disconnected.";
                // Set is called only while a command is waiting, so no signal is raised for a
                // connection change between commands.
                if (CommandFinalizedEvent.IsWaiting)
                    CommandFinalizedEvent.Set();
            }
        }

        /// <summary>
        /// Unlike a status change, an error always overwrites ErrorMessage, even when an error is
        /// already flagged.
        /// </summary>
        private void OnConnectionError(object sender, ConnectionErrorEventArgs ea)
        {
            Log.Write(string.Format("DeviceBase.OnConnectionError: Error '{0}' detected. {1}", ea.Error, ea.ErrorMessage), Logger.RecordType.Error);
            IsConnectionError = true;
            ErrorMessage = ea.ErrorMessage;
            if (CommandFinalizedEvent.IsWaiting)
                CommandFinalizedEvent.Set();
        }

        /// <summary>
        /// Builds the command from its template, queues it and waits until it is finalized, the
        /// connection fails or the token is cancelled. A lost connection is reconnected once (when
        /// the settings allow it) and the command sent again; a command without an answer is sent
        /// again up to retryCounter times.
        /// </summary>
        /// <param name="caller">The calling method, for the log.</param>
        /// <param name="commandName">The id of the command template.</param>
        /// <param name="responseEventHandler">Called on each response; it finalizes the command.</param>
        /// <param name="sendBeforeResponse">Send the command ahead of the one waiting for its response.</param>
        /// <param name="retryCounter">How many times a command left without an answer is sent again.</param>
        /// <param name="cancellationSequence">The commands the queue sends to cancel this one.</param>
        /// <param name="cancellationToken">Finalizes the command as cancelled.</param>
        /// <param name="parameters">The command fields.</param>
        protected async Task<ICommand> ProcessCommand(string caller, string commandName, EventHandler responseEventHandler,
            bool sendBeforeResponse = false, int retryCounter = 0, ICommand[] cancellationSequence = null,
            CancellationToken cancellationToken = default(CancellationToken), params Parameter[] parameters)
        {
            // Allows at most one reconnect per call, shared by the pre-send check and the
            // post-result check.
            var isReconnectAttempted = false;
            ICommand command;
            while (true)
            {
                // A fresh command is built on every pass, a finalized one cannot be sent again.
                command = BinaryParser.CreateCommand(commandName, new CommandParams(parameters), false, 0, cancellationSequence);

                // A connection already flagged as failed uses up the single reconnect here. The
                // automatic-reconnect setting is not consulted on this path.
                if (IsConnectionError)
                {
                    isReconnectAttempted = true;
                    if (!Reconnect(caller))
                    {
                        command.SetFinalized(CommandStatusType.ConnectionLost, "Connection error. " + ErrorMessage);
                        return command;
                    }
                }
                // The error flag can be clear while the link is down, so the link is checked as
                // well and the command is never queued then.
                if (!Comm.IsConnected)
                {
                    command.SetFinalized(CommandStatusType.ConnectionLost, "Device is not connected, command cancelled.");
                    return command;
                }

                // The handler is attached to each newly built command, so a resend gets it again.
                if (responseEventHandler != null)
                    command.ResponseReceived += responseEventHandler;

                // The copy ties the cancellation callback to this pass's command, because command
                // is reassigned on the next pass.
                var cmd = command;
                // Finalizing as Cancelled raises Finalized, which releases the wait. A token that
                // is already cancelled runs the callback at once, so the IsFinalized check below
                // skips the wait. The registration is disposed after each pass.
                using (cancellationToken.Register(() => cmd.SetFinalized(CommandStatusType.Cancelled, "The command was cancelled.")))
                {
                    try
                    {
                        // The reset comes first so that a Set left over from an earlier command or
                        // connection event cannot release this wait at once.
                        CommandFinalizedEvent.Reset();
                        // Finalized is subscribed before queueing, so a command the queue
                        // finalizes during ProcessCommand still signals.
                        command.Finalized += OnCommandFinalized;
                        CmdQueue.ProcessCommand(command, sendBeforeResponse);
                        if (!command.IsFinalized)
                            await CommandFinalizedEvent.WaitAsync();
                    }
                    finally
                    {
                        // Detached in finally, so a late finalization of this command cannot
                        // release the wait of a later one.
                        command.Finalized -= OnCommandFinalized;
                    }
                }

                // Either the link reported a failure during the wait or the command itself was
                // finalized as ConnectionLost.
                if (IsConnectionError || command.Result.Code == CommandStatusType.ConnectionLost)
                {
                    // && binds tighter than ||. The loop stops if a reconnect was already tried,
                    // or if a loaded Config disables automatic reconnect. A null Config allows the
                    // reconnect.
                    if (isReconnectAttempted || Config != null && !Config.CommConfig.IsAutomaticReconnect)
                        break;
                    isReconnectAttempted = true;
                    if (!Reconnect(caller))
                        break;
                    // A successful reconnect resends the command as a freshly built one.
                    continue;
                }
                // The post-decrement allows retryCounter resends. With 2: the first NoResponse
                // checks 2>0 and resends, the second checks 1>0 and resends, the third checks 0>0
                // and stops, so there are three sends in all.
                if (command.Result.Code == CommandStatusType.NoResponse && retryCounter-- > 0)
                {
                    Log.WriteTrace($"DeviceBase.ProcessCommand: {caller}: No response to '{commandName}', sending it again.");
                    continue;
                }
                break;
            }

            // A wait released by a connection event leaves the command unfinalized, so it is
            // finalized here as ConnectionLost with the stored message.
            if (IsConnectionError && !command.IsFinalized)
                command.SetFinalized(CommandStatusType.ConnectionLost, "Connection error, command cancelled. " + ErrorMessage);
            return command;
        }

        private bool Reconnect(string caller)
        {
            Log.Write($"DeviceBase.Reconnect: {caller}: Reconnecting.", Logger.RecordType.Communication);
            // The protocol is reset before the link is dropped and opened again.
            CommandProtocol.Reset();
            Comm.Disconnect();
            // Success needs both a Connected status from Connect and a cleared error flag. Only a
            // Connected status event clears that flag.
            return Comm.Connect().Status == ConnectionStatusType.Connected && !IsConnectionError;
        }

        private void OnCommandFinalized(object sender, EventArgs ea)
        {
            CommandFinalizedEvent.Set();
        }

        #region IDeviceApi

        /// <summary>
        /// Each device implements these members against its own command set, usually through
        /// ProcessCommand.
        /// </summary>
        public abstract InitDeviceResponse InitDevice();
        public abstract ResultType Reboot();
        public abstract ResultType Restart();
        public abstract PassthroughResponse Passthrough(byte[] commandData, bool waitForResponse, bool isResponseOptional, int optionalResponseDelay);
        public abstract ResultType UploadFile(string fileName, byte[] fileContent = null, object parameters = null, Action<int, int> progressCallback = null);
        public abstract ResultType SoundTone(ToneType tone, int interval = 0, int repetitions = 1);
        public abstract ResultType ClearScreen();
        public abstract ResultType CancelBegin(Locale locale);
        public abstract void CancelEnd(ResultType cancelBeginResult, Locale locale);
        public abstract TagsResponse GetTags(IEnumerable<int> tagsToGet, Locale locale);
        public abstract ResultType PrintReceipt(string receiptXml, bool printDouble, Locale locale);
        public abstract ResponseSession CreateFormSession(Action<DeviceFormReply> deviceFormReplyCallback);
        public abstract FormEventData DisplayForm(string formName, FormResponseType responseType, params FormProperty[] properties);
        public abstract EntryResponse FormUpdatePropertiesCaptureSignature(string formName, params FormProperty[] properties);
        public abstract EntryResponse UpdateFormProperties(params FormProperty[] properties);
        public abstract EntryResponse AddFormListItems(bool isClearList, params FormListItem[] listItems);

        public abstract CardEntryResult ReadCard(TransactionData txnData, FallbackType fallback, string posCardEntryMessage);
        public abstract KeyedData ReadKeyedCard(TransactionData txnData);
        public abstract CardTypeResponse GetCardType(TransactionData txnData, CardData cardData);
        public abstract EncryptedData GetEncryptedData(TransactionData txnData, CardData cardData);
        public abstract AmountResponse GetTip(TransactionData txnData, CardData cardData = null);
        public abstract EncryptedPinData EnterPin(TransactionData txnData, CardData cardData, int attemptNumber, bool pinBypassAllowed, string pinPrompt,
            string processingMessage, List<Parameter> hostTags = null);
        public abstract TransactionInitiationResponse TransactionInitiation(TransactionData txnData, CardData cardData, IEnumerable<int> emvTags = null);
        public abstract TransactionCompletionResponse TransactionCompletion(TransactionData txnData, CardData cardData, TransactionResult transactionResult,
            decimal approvedAmount, List<Parameter> tagsFromHost);
        public abstract ResultType ProcessTransactionResult(TransactionData txnData, CardData cardData, TransactionResult txnResult, string deviceMessage,
            bool emvFlowBypassedToCapturePin, DeviceTransactionReply serverResponse = null, List<Parameter> hostTags = null);
        public abstract ResultType RemoveCard(TransactionData txnData, CardData cardData);
        public abstract ResultType OnTransactionEvent(TransactionStep step, TransactionData txnData = null, CardData cardData = null);
        public abstract ResultType OnUpdatedTotal(TransactionStep step, TransactionData txnData, CardData cardData = null);

        // The steps a device may leave to these defaults: no cashback, ZIP, address or signature
        // prompt of its own, the event run on a pool thread, and the result passed on unchanged.

        public virtual AmountResponse GetCashback(TransactionData txnData)
        {
            // No cashback is offered: completed with no amount set.
            return new AmountResponse { Result = ResultType.Completed };
        }

        public virtual EntryResponse GetZip(TransactionData txnData)
        {
            // ZIP and address default to an empty string rather than null, while GetSignature
            // leaves Data unset.
            return new EntryResponse { Result = ResultType.Completed, Data = string.Empty };
        }

        public virtual EntryResponse GetAddress(TransactionData txnData)
        {
            return new EntryResponse { Result = ResultType.Completed, Data = string.Empty };
        }

        public virtual EntryResponse GetSignature(TransactionData txnData)
        {
            return new EntryResponse { Result = ResultType.Completed };
        }

        public virtual Task<ResultType> OnTransactionEventAsync(TransactionStep step, TransactionData txnData = null, CardData cardData = null)
        {
            // Runs the synchronous handler on a pool thread. Its exception comes back through the
            // returned task.
            return Task.Run(() => OnTransactionEvent(step, txnData, cardData));
        }

        public virtual ResultType OnTransactionResult(TransactionStep step, ResultType result, string message, TransactionData txnData = null, CardData cardData = null)
        {
            // The result is returned as given; message, step and transaction data are ignored.
            return result;
        }

        #endregion
    }
}
