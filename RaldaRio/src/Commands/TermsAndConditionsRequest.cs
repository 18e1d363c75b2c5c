using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Shows the terms and conditions text file (by number) and waits for the answer: the exit
    /// type and the exit code come back with the request itself.
    /// </summary>
    public class TermsAndConditionsRequest : Command
    {
        public TermsAndConditionsRequest(bool signature, int textFile, int prompt, string formName) : base(MESSAGE_ID.MESSAGE_ID_FORM_TC, true, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P25_REQ_SIGNATURE, Value = signature ? "1" : "0" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P25_REQ_TEXT_FILE, Value = textFile.ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P25_REQ_PROMPT, Value = prompt.ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P25_REQ_FORM_NAME, Value = formName });

            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PARAM_ID_TC_EXIT_TYPE });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PARAM_ID_TC_EXIT_CODE });
        }
    }
}
