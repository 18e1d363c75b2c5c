/*
 * Builds a variable-read request for any VariableId, with reply slots for the returned id, a
 * success indicator and the value, in that order.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class GetVariableRequest : Command
    {
        public GetVariableRequest(VariableId variableId) : base(MESSAGE_ID.M29_GET_VARIABLE_REQ, true, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // The enum value is zero-padded to six digits, so 404 is sent as "000404"; values with
            // more digits are sent in full.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P187_VAR_ID, Value = ((int)variableId).ToString("D6") });
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P188_GET_VAR_RESP_ID });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P189_GET_VAR_RESP_SUCC });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P190_GET_VAR_RESP_VALUE });
        }
    }
}
