/*
 * Builds the same request and the same three reply slots as GetVariableRequest, but with the
 * variable fixed in code, so callers pass no argument.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Reads variable 404, the payment type, with the variable-read message.
    /// </summary>
    public class MSRPaymentType: Command
    {
        /// <summary>
        /// Passes true as the second base argument, like the other variable-read commands here.
        /// </summary>
        public MSRPaymentType() : base(MESSAGE_ID.M29_GET_VARIABLE_REQ, true, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // "000404" (VariableId.PAYMENT_TYPE); MSRCashbackAmount reads "000305", the cashback amount.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P187_VAR_ID, Value = 404.ToString("D6") });
            // The reply slots follow the order of the other variable-read commands: returned id,
            // success indicator, then the value.
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P188_GET_VAR_RESP_ID });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P189_GET_VAR_RESP_SUCC });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P190_GET_VAR_RESP_VALUE });
        }
    }
}
