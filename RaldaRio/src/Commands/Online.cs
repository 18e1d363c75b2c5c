using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Puts the device online, ready for a transaction.
    /// </summary>
    public class Online : Command
    {
        public Online() : base(MESSAGE_ID.M01_ONLINE, true, CommandDirection.ToDevice)
        {
        }
    }
}
