using System.Threading;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Defines the functions to invoke command serialization/parsing, as well as the external communications function to send the command to the outside concerns
    /// </summary>
    public interface ICommandProtocol
    {
        /// <summary>
        /// Sends the command to the device.
        /// </summary>
        /// <param name="command"></param>
        void SendCommand(ICommand command);

        /// <summary>
        /// Called when a response is accepted.
        /// </summary>
        void OnResponseAccepted(bool isFinal);
        /// <summary>
        /// Called when a response is rejected. The parser must know if a response is valid. In some protocols, a response is rejected with a negative ACK (serial) and thus this event fires so the parser state machine can react. 
        /// In other protocols the response acceptance/rejection event has no meaning.
        /// </summary>
        void OnResponseRejected(bool isFinal);

        /// <summary>
        /// Useful for cancel events that need to abort the current command/resopnse.
        /// </summary>
        void ResetCurrentCommand();

        /// <summary>
        /// A reset event that is used in some protocols where it is desired to do some preparation before sending a new command.
        /// </summary>
        ManualResetEvent ReadyForCommand { get; }
        /// <summary>
        /// Raised so that subscribers can judge an incoming response before it is accepted or
        /// rejected.
        /// </summary>
        event EvaluateResponseEventHandler EvaluateResponse;
    }
}
