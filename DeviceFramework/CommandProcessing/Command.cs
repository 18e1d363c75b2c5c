using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.CommonTypes;

namespace DeviceFramework.CommandProcessing
{
    /// <summary>
    /// Comprises information about the device command being processed by the command manager
    /// </summary>
    public class Command : ICommand
    {
        /// <summary>
        /// Created on first use of ResponseData; null means no response has been added.
        /// </summary>
        private List<ResponseDataType> _responseData;
        /// <summary>
        /// Guards _isFinalized and serializes SetFinalized, so only one finalization takes effect.
        /// </summary>
        private readonly object _setFinalizedLock = new object();
        private bool _isFinalized;

        /// <summary>
        /// Occurs when a command is finalized, no matted whether it was successful, timed out, aborted or otherwise
        /// </summary>
        public event EventHandler Finalized;

        /// <summary>
        /// Occurs when a command has got a response from the device
        /// </summary>
        public event EventHandler ResponseReceived;

        /// <summary>
        /// Occurs when the command has been sent to the device by the slave's communication protocol
        /// The event is purely informational does not mark successfully completed command
        /// </summary>
        public event EventHandler CommandSent;

        /// <summary>
        /// Occurs when the command has been received by the device
        /// The event is purely informational does not mark successfully completed command
        /// </summary>
        public event EventHandler DeviceReceivedCommand;

        /// <summary>
        /// Each command in the request queue is identified by a unique randomly generated 128-bit integer Id
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Command name, supplied by the programmer while creating the command
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Time at which the command was generated
        /// </summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// Command's processing status
        /// </summary>
        public CommandStatusType CommandStatus { get; private set; }

        /// <summary>
        /// Command error message
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// A command result in a form of ResultType structure
        /// </summary>
        public ResultType Result => new ResultType
        {
            Code = CommandStatus,
            Message = ErrorMessage
        };

        /// <summary>
        /// Actual command data to be send to the device
        /// </summary>
        public object CommandData { get; private set; }

        /// <summary>
        /// Response data list of ResponseDataType
        /// </summary>
        public List<ResponseDataType> ResponseData => _responseData ?? (_responseData = new List<ResponseDataType>());

        /// <summary>
        /// Response timeout, in milliseconds
        /// </summary>
        public int ResponseTimeout { get; private set; }

        /// <summary>
        /// Gets a value indicating whether a command is processed and sent to the device
        /// </summary>
        public bool IsFinalized
        {
            get
            {
                // SetFinalized reads this while already holding the lock. C# lock is reentrant, so
                // that does not block.
                lock (_setFinalizedLock)
                    return _isFinalized;
            }
            set
            {
                lock (_setFinalizedLock)
                    _isFinalized = value;
            }
        }

        /// <summary>
        /// A reference to an external or an internal logger
        /// </summary>
        private Logger Log { get; set; }

        /// <summary>
        /// If specified, when the command times out, the commands is passed through the Command Manager 
        /// </summary>
        public IEnumerable<ICommand> CancellationSequence { get; private set; }

        /// <summary>
        /// Determines whether the command has been sent to the device by the serial communication protocol
        /// </summary>
        public bool IsCommandSent { get; private set; }

        /// <summary>
        /// Indicates whether the command has been received by the device
        /// </summary>
        public bool IsDeviceReceivedCommand { get; private set; }

        /// <summary>
        /// Determines whether the responses have been received from the device for the command
        /// </summary>
        public bool IsResponseReceived => _responseData != null && _responseData.Count != 0;

        /// <summary>
        /// Determines whether the command is supposed to receive a response from the device,
        /// if true, IsResponseReceived will determine whether the command have been successfully processed
        /// if false, IsCommandSent will determine whether the command have been successfully processed
        /// </summary>
        public bool IsCommandWithResponse { get; set; }

        /// <summary>
        /// If set to true, indicates that a command is successfully finalized if its timeout is exceeded without a response
        /// </summary>
        public bool IsResponseOptional { get; private set; }

        /// <summary>
        /// Command constructor
        /// </summary>
        /// <param name="name">Command name, supplied by the programmer</param>
        /// <param name="commandData">Data to be sent to the device</param>
        /// <param name="isCommandWithResponse">Defines whether the command is supposed to receive a response from the device,
        /// if true - IsResponseReceived will define whether the command have been successfully processed
        /// if false - IsCommandSent will define whether the command have been successfully processed</param>
        /// <param name="isResponseOptional">If set to true, indicates that a command is successfully finalized if its timeout is exceeded without a response</param>
        /// <param name="responseTimeout">Response timeout</param>
        /// <param name="loggerObj">An external logger used to log debug and diagnostic messages (debugging only)</param>
        /// <param name="cancellationCallback">If specified, when the command times out, the commands is passed through the Command Manager</param>
        public Command(string name, object commandData = null, bool isCommandWithResponse = false, bool isResponseOptional = false, int responseTimeout = 0, Logger loggerObj = null, IEnumerable<ICommand> cancellationCallback = null)
        {
            // Falls back to Logger.ToVoid, so Log is never null and trace calls need no checks.
            Log = loggerObj ?? Logger.ToVoid;
            
            // Generate uniquie Id
            Id = Guid.NewGuid();

            // Copy command name
            Name = name;

            // Copy command data to be sent to the device
            CommandData = commandData;
            
            // Index the command request by the creation time
            CreatedTime = DateTime.Now;
            
            CancellationSequence = cancellationCallback;

            // Request response timeout
            ResponseTimeout = responseTimeout;

            IsResponseOptional = isResponseOptional;

            IsCommandWithResponse = isCommandWithResponse;

            // Stays Processing until SetFinalized replaces it.
            CommandStatus = CommandStatusType.Processing;

            // These handlers are subscribed before any caller's, so they run first. IsCommandSent
            // and IsDeviceReceivedCommand are already true when later subscribers run.
            CommandSent += (sender, args) => IsCommandSent = true;
            DeviceReceivedCommand += (sender, args) => IsDeviceReceivedCommand = true;

            Log.WriteTrace($"Command.Ctor: Instance created. Name: '{Name}', Id: {Id}.");
        }

        /// <summary>
        /// Finalizes command by setting its status to Complete, RestrictedComplete, Timeout, Expired, Error or Aborted
        /// </summary>
        /// <param name="finalStatus">A status to finalize the command with</param>
        /// <param name="errorMessage">Error message</param>
        public void SetFinalized(CommandStatusType finalStatus, string errorMessage = null)
        {
            // The first call wins; later calls leave status and message unchanged. Finalized
            // handlers run while the lock is held, so other threads reading IsFinalized wait until
            // the handlers return.
            lock (_setFinalizedLock)
                try
                {
                    if (IsFinalized) // If command is already finalized
                    {
                        Log.WriteTrace($"Command.SetFinalized: Warning. Command finalization requested, but the command is already finalized. Ignoring the call.");
                        return;
                    }

                    Log.WriteTrace($"Command.SetFinalized: Starting. Code: '{finalStatus}', Message: '{errorMessage}', Name: '{Name}', Id: '{Id}'.");

                    // Status and message are set before the flag and the event, so handlers see
                    // the final values.
                    CommandStatus = finalStatus;
                    ErrorMessage = errorMessage;
                    IsFinalized = true;

                    if (Finalized == null)
                        return;

                    Log.WriteTrace($"Command.SetFinalized: Invoking Finalized.");
                    // An exception from a handler propagates to the caller after the finally block
                    // logs.
                    Finalized(this, new EventArgs());
                }
                finally
                {
                    // Runs on every exit, including the ignored duplicate call, so "Finished" is
                    // logged for that too.
                    Log.WriteTrace(string.IsNullOrEmpty(errorMessage)
                        ? $"Command.SetFinalized: Finished. Code: '{finalStatus}', Name: '{Name}', Id: '{Id}'."
                        : $"Command.SetFinalized: Finished. Code: '{finalStatus}', Message: '{errorMessage}', Name: '{Name}', Id: '{Id}'.");
                }
        }

        /// <summary>
        /// Adds a response received from the device to the command
        /// </summary>
        /// <param name="response">A response received from the device</param>
        /// <param name="noEvent">If true - does not trigger ResponseReceived event</param>
        public void AddResponse(object response, bool noEvent = false)
        {
            Log.WriteTrace($"Command.AddResponse: Adding response to the command. Name: '{Name}', Id: {Id}.");
            // Responses are appended in arrival order with a timestamp. GetLastResponse reads only
            // the last entry.
            ResponseData.Add(new ResponseDataType {Time = DateTime.Now, Response = response});

            // With noEvent the response is recorded silently; IsResponseReceived still turns true.
            if (ResponseReceived == null || noEvent)
                return;

            Log.WriteTrace("Command.AddResponse: Invoking ResponseReceived.");
            ResponseReceived(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets the latest response cast to T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetLastResponse<T>() where T : class =>
                ResponseData.Count == 0
                    ? null
                    : ResponseData.Last().Response as T;

        /// <summary>
        /// Signals to the command object that it has been processed by the device
        /// </summary>
        public void OnDeviceReceivedCommand()
        {
            Log.WriteTrace("Command.OnDeviceReceivedCommand: Method called.");
            
            // The constructor's own handler keeps this event non-null, so IsDeviceReceivedCommand
            // is always set.
            if (DeviceReceivedCommand == null)
                return;
            
            Log.WriteTrace("Command.OnDeviceReceivedCommand: Invoking DeviceReceivedCommand.");
            DeviceReceivedCommand(this, EventArgs.Empty);
        }

        /// <summary>
        /// Signals to the command object that it has been sent to the device by the communication protocol
        /// </summary>
        public void OnCommandSent()
        {
            Log.WriteTrace("Command.OnCommandSent: Method called.");

            // The constructor's own handler keeps this event non-null, so IsCommandSent is always
            // set.
            if (CommandSent == null)
                return;

            Log.WriteTrace("Command.OnCommandSent: Invoking CommandSent.");
            CommandSent(this, EventArgs.Empty);
        }

        public override string ToString() => $"Name: '{Name}', Id: {Id}, {Result}";
    }
}
