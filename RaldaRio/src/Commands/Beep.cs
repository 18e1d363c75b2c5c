/*
 * Builds the display-beep message: the to-device constructor sends a tone and a duration, and the
 * from-device one prepares a single response-code slot.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class Beep : Command
    {
        public Beep(BeepTone beepTone, BeepDuration beepDuration) : base(MESSAGE_ID.M51_DISP_BEEP, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // Enum values are sent as their underlying integers in decimal, so a member with value
            // 2 is sent as "2".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P265_BEEP_TONE, Value = ((int)beepTone).ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P266_BEEP_DUR, Value = ((int)beepDuration).ToString() });
        }

        public Beep() : base(MESSAGE_ID.M51_DISP_BEEP, direction: CommandDirection.FromDevice)
        {
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P267_BEEP_RESPCODE });
        }
    }
}
