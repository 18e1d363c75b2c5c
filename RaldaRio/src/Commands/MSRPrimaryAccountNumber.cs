/*
 * Builds a variable-read request for a caller-chosen VariableId. Its base arguments and both lists
 * match GetVariableRequest exactly, so only the type sets it apart.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class MSRPrimaryAccountNumber: Command
    {
        public MSRPrimaryAccountNumber(VariableId variableId) : base(MESSAGE_ID.M29_GET_VARIABLE_REQ, true, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // As in the other variable-read commands, the id is padded to six digits, so 12
            // becomes "000012".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P187_VAR_ID, Value = ((int)variableId).ToString("D6") });
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P188_GET_VAR_RESP_ID});
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P189_GET_VAR_RESP_SUCC });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P190_GET_VAR_RESP_VALUE });
        }
    }
}
