using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Takes the device offline (idle); the device answers with the same message, and sends it on
    /// its own when it goes offline.
    /// </summary>
    public class Offline : Command
    {
        public Offline() : this(CommandDirection.ToDevice)
        {
        }

        public Offline(CommandDirection direction) : base(MESSAGE_ID.MSG_OFFLINE_CMDS, direction != CommandDirection.FromDevice, direction)
        {
        }
    }
}
