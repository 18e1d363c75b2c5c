using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Resets the device to its start state; the device also reports its own hard resets.
    /// </summary>
    public class HardReset : Command
    {
        public HardReset() : this(CommandDirection.FromDevice)
        {
        }

        public HardReset(CommandDirection direction) : base(MESSAGE_ID.MSG_SERIAL_RESET, false, direction)
        {
        }
    }
}
