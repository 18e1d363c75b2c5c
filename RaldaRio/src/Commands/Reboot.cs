/*
 * Builds a reboot request with an empty parameter list, false as the second base argument, and no
 * reply slots.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class Reboot : Command
    {
        public Reboot() : base(MESSAGE_ID.M97_REBOOT, false, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
        }
    }
}
