using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Starts signature capture on a form; the device answers with the signature status once the
    /// customer has signed (then the signature is read as variables, see SignatureData).
    /// </summary>
    public class SignatureRequest : Command
    {
        public SignatureRequest(string prompt, string formName) : base(MESSAGE_ID.MSG_E_SIGNATURE, false, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P20_REQ_PROMPT, Value = prompt });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P20_REQ_FORM_NAME, Value = formName });
        }

        public SignatureRequest() : base(MESSAGE_ID.MSG_E_SIGNATURE, false, CommandDirection.FromDevice)
        {
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.SIGNATURE_STATUS });
        }
    }
}
