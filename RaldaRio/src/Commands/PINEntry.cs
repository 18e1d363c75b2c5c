/*
 * Builds the PIN-entry message in two forms. The argument constructor prepares the outgoing
 * request. The parameterless one prepares three reply slots: a status, the encrypted PIN and a key
 * serial id.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class PINEntry: Command
    {
        public PINEntry(string accountNumber) : base(MESSAGE_ID.M31_PIN_ENTRY, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // Both track parameters are sent as "*" and the format value "14" is fixed, so
            // accountNumber is the only part of the request that changes between calls.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P192_TRACK1, Value="*" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P193_TRACK2, Value = "*" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P194_ISO_FORMAT, Value = "14" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P195_KEK_ID, Value = accountNumber });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P195_KEK_ID, Value = "pin.K3Z" });
        }

        public PINEntry() : base(MESSAGE_ID.M31_PIN_ENTRY, direction: CommandDirection.FromDevice)
        {
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_PI_STATUS });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P197_ENCRYPTED_PIN });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P198_KSNID });
        }
    }
}
