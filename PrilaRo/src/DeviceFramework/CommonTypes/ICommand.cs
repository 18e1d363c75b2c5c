using System;
using System.Collections.Generic;


namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// This interface provides access to the Command object which wraps a multitude of data to make a request to a device.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// A unique identifier for this ICommand
        /// </summary>
        /// <returns>System.Guid identifier for this command</returns>
        Guid Id { get; }

        /// <summary>
        /// Gets the command name which is an uppercase string indicating the type of command
        /// </summary>
        /// <returns>uppercase string identifying the type of command</returns>
        string Name { get; }

        /// <summary>
        /// Gets the inner dictionary of abstract data used to complete the command - this is the middle layer of data transform
        /// (binary -> command data (on response) ->  command data (on request) -> binary)
        /// </summary>
        /// <returns>Returns object with data needed for the binary protocol encoder/decoder to fullfil</returns>
        object CommandData { get; }

        /// <summary>
        /// Whether or not a response is expected for this command.
        /// </summary>
        bool IsCommandWithResponse { get; }
        
        /// <summary>
        /// If a command has been completed.
        /// This includes the option of events/responses that show the command was abandoned, cancelled, or rejected
        /// </summary>
        bool IsFinalized { get; }

        /// <summary>
        /// Gets the command status / error state if the command did not transmit or otherwise complete sucessfully. 
        /// </summary>
        ResultType Result { get; }

        /// <summary>
        ///  Whether or not the command has been sent.
        /// </summary>
        bool IsCommandSent { get; }

        /// <summary>
        /// Whether or not the device received the command.
        /// </summary>
        bool IsDeviceReceivedCommand { get; }

        /// <summary>
        /// Answer sequence of responses received for the command
        /// </summary>
        List<ResponseDataType> ResponseData { get; }

        /// <summary>
        /// Whether a response to this command is optional.
        /// </summary>
        bool IsResponseOptional { get; }

        /// <summary>
        /// The time (in milliseconds) to wait for a response from the device after the command has been sent.
        /// </summary>
        int ResponseTimeout { get; }

        /// <summary>
        /// If canceling this command requires a different command to be sent instead of the generic cancel command,
        /// that command can be specified in this property.
        /// </summary>
        IEnumerable<ICommand> CancellationSequence { get; }

        /// <summary>
        /// Add a response, notify the requestor about the response event
        /// </summary>
        /// <param name="response">Parsed response to command</param>
        /// <param name="noEvent">skips notification if true</param>
        void AddResponse(object response, bool noEvent = false);

        /// <summary>
        /// Gets the last response received by the command
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        T GetLastResponse<T>() where T : class;

        /// <summary>
        /// Moves the command to a terminal state; errorMessage is optional.
        /// </summary>
        void SetFinalized(CommandStatusType finalStatus, string errorMessage = null);

        /// <summary>
        /// These two hooks set IsCommandSent and IsDeviceReceivedCommand and raise the matching
        /// events.
        /// </summary>
        void OnCommandSent();

        void OnDeviceReceivedCommand();

        /// <summary>
        /// ResponseReceived is not raised when AddResponse is called with noEvent set to true.
        /// </summary>
        event EventHandler ResponseReceived;
        event EventHandler Finalized;
        event EventHandler CommandSent;
        event EventHandler DeviceReceivedCommand;
    }
}
