using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Asks for a card on the readers named by devices ("M" swipe, "S" chip, "C" contactless, "H"
    /// keyed; null for all). The device answers with the result, the card source and the tracks.
    /// </summary>
    public class CardReadRequest : Command
    {
        public CardReadRequest(string prompt, string formName, string options, string devices) : base(MESSAGE_ID.RBA_TEST_API, false, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P23_REQ_PROMPT, Value = prompt });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P23_REQ_FORM_NAME, Value = formName });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P23_REQ_OPTIONS, Value = options });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P23_REQ_ENABLE_DEVICES, Value = devices ?? "" });
        }

        public CardReadRequest() : base(MESSAGE_ID.RBA_TEST_API, false, CommandDirection.FromDevice)
        {
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_CARD_READ_RESULT });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_CARD_SOURCE });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_TRACK1_DATA_EX });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_TRACK2_DATA_EX });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_TRACK3_DATA_EX });
        }
    }
}
