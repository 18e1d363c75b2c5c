/*
 * Builds a text-entry request that waits for a synchronous reply. One object holds both the six
 * prompt parameters it sends and the two slots for the reply, whereas NumericInputRequest splits
 * these across a to-device instance and a from-device instance.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Asks for text on a form and waits for it: the exit type and the text come back with the
    /// request itself.
    /// </summary>
    public class AlphaInputRequest : Command
    {
        /// <summary>
        /// Min and max lengths are sent as decimal text, so 4 and 16 become "4" and "16"; the
        /// string arguments go out as given and are not checked here.
        /// </summary>
        public AlphaInputRequest(string mask, int minLength, int maxLength, string prompt, string format, string formName) : base(MESSAGE_ID.MESSAGE_ID_SAI, true, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P27_REQ_MASK, Value = mask });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P27_REQ_MIN_LENGTH, Value = minLength.ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P27_REQ_MAX_LENGTH, Value = maxLength.ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P27_REQ_PROMPT, Value = prompt });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P27_REQ_FORMAT, Value = format });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P27_REQ_FORM_NAME, Value = formName });

            // These reply slots start without a Value and are filled after the synchronous
            // exchange.
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PARAM_ID_SAI_EXIT_TYPE });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PARAM_ID_SAI_DATA });
        }
    }
}
