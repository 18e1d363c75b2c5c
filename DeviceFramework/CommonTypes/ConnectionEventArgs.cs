using System;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The connection status changed; Message tells the new state in words.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusType StatusType { get; private set; }
        public string Message { get; private set; }

        public ConnectionStatusEventArgs(ConnectionStatusType statusType, string message)
        {
            StatusType = statusType;
            Message = message;
        }
    }

    /// <summary>
    /// The link failed or was refused.
    /// </summary>
    public class ConnectionErrorEventArgs : EventArgs
    {
        public ConnectionErrorType Error { get; private set; }
        public string ErrorMessage { get; private set; }

        public ConnectionErrorEventArgs(ConnectionErrorType error, string errorMessage)
        {
            Error = error;
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Part of a message has arrived: Received bytes of Total so far.
    /// </summary>
    public class DataReceivedProgressEventArgs : EventArgs
    {
        public int Received { get; private set; }
        public int Total { get; private set; }

        public DataReceivedProgressEventArgs(int received, int total)
        {
            Received = received;
            Total = total;
        }
    }

    /// <summary>
    /// A message unpacked by the protocol, for the command it may answer (null when no command is
    /// in process).
    /// </summary>
    public class EvaluateResponseEventArgs : EventArgs
    {
        public ICommand Command { get; private set; }
        public object Response { get; private set; }

        public EvaluateResponseEventArgs(ICommand command, object response)
        {
            Command = command;
            Response = response;
        }
    }
}
