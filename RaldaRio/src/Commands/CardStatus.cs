using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// The card status the device reports, e.g. "R" when the card is removed.
    /// </summary>
    public class CardStatus : Command
    {
        public CardStatus() : base(MESSAGE_ID.MSG_SERIAL_PC_CMD_TRANSACT, false, CommandDirection.FromDevice)
        {
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_CARD_STATUS });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_OVERALL_STATUS_EX });
        }
    }
}
