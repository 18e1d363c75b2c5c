/*
 * Covers both halves of numeric entry. The to-device constructor sends the prompt parameters
 * without waiting for a synchronous reply. The parameterless from-device constructor lists the two
 * values the device returns later: the exit type and the entered value.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Asks for a number on a form; the device answers with the exit type ("0" entered, "1"
    /// cancelled) and the value.
    /// </summary>
    public class NumericInputRequest : Command
    {
        /// <summary>
        /// Lengths go out as decimal text, so minLength 1 and maxLength 6 become "1" and "6"; the
        /// string arguments are passed through unchecked.
        /// </summary>
        public NumericInputRequest(string mask, int minLength, int maxLength, string prompt, string format, string formName) : base(MESSAGE_ID.MSG_NUMERIC_INPUT, false, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P21_REQ_MASK, Value = mask });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P21_REQ_MIN_LENGTH, Value = minLength.ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P21_REQ_MAX_LENGTH, Value = maxLength.ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P21_REQ_PROMPT, Value = prompt });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P21_REQ_FORMAT, Value = format });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P21_REQ_FORM_NAME, Value = formName });
        }

        /// <summary>
        /// The request list stays empty here; only the response slots are used when the device's
        /// reply arrives.
        /// </summary>
        public NumericInputRequest() : base(MESSAGE_ID.MSG_NUMERIC_INPUT, false, CommandDirection.FromDevice)
        {
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EXIT_TYPE_EX });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_INTEGER_VALUE_EX });
        }
    }
}
