using System;
using System.Collections.Generic;

using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// One message to or from the terminal (or a service result, log line or exception). The
    /// request parameters are sent in list order; the response list names the parameters read back,
    /// and CommandManager fills their values.
    /// </summary>
    public class Command
    {
        public MESSAGE_ID MessageID { get; protected set; }

        /// <summary>
        /// The class name; the clients' callbacks switch on it.
        /// </summary>
        public string Name { get; protected set; }

        public CommandDirection FromTo { get; set; }

        public bool HasSynchronousResponse { get; protected set; }

        public bool HasLogHeader { get; protected set; }

        public Action<Command> Callback { get; set; }

        public List<CommandParameter> RequestParameterList { get; set; }

        public List<CommandParameter> ResponseParameterList { get; set; }

        public Command() : this((MESSAGE_ID)0, false, CommandDirection.Message)
        {
        }

        public Command(MESSAGE_ID messageId, bool hasSynchronousResponse = false, CommandDirection direction = CommandDirection.ToDevice)
        {
            MessageID = messageId;
            HasSynchronousResponse = hasSynchronousResponse;
            FromTo = direction;
            Name = GetType().Name;
            RequestParameterList = new List<CommandParameter>();
            ResponseParameterList = new List<CommandParameter>();
        }
    }
}
