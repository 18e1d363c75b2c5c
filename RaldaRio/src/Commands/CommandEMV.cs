using System.Collections.Generic;

using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// A command that also carries EMV tags: sent after the parameters, or read back after the
    /// response parameters.
    /// </summary>
    public class CommandEMV : Command
    {
        public List<EMVTag> EMVTagList { get; set; }

        public CommandEMV(MESSAGE_ID messageId, bool hasSynchronousResponse = false, CommandDirection direction = CommandDirection.ToDevice)
            : this(messageId, null, hasSynchronousResponse, direction)
        {
        }

        public CommandEMV(MESSAGE_ID messageId, List<EMVTag> emvTags, bool hasSynchronousResponse = false, CommandDirection direction = CommandDirection.ToDevice)
            : base(messageId, hasSynchronousResponse, direction)
        {
            EMVTagList = emvTags ?? new List<EMVTag>();
        }
    }
}
