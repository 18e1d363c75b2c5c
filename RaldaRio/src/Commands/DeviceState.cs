/*
 * Builds a synchronous request with one parameter, the state's numeric value as decimal text.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Sets the device state (idle, processing, display, continue).
    /// </summary>
    public class DeviceState : Command
    {
        public DeviceState(StateManagement state) : base(MESSAGE_ID.MSG_DEVICE_STATE, true, CommandDirection.ToDevice)
        {
            // The cast to int before ToString sends the number, not the enum member's name.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P_DEVICE_STATE, Value = ((int)state).ToString() });
        }
    }
}
