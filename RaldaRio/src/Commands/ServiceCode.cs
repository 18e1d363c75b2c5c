/*
 * Builds a variable-read request for a caller-chosen VariableId, with the id, success and value
 * reply slots, the same lists that GetVariableRequest builds.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class ServiceCode : Command
    {
        public ServiceCode(VariableId variableId) : base(RBA_SDK.MESSAGE_ID.M29_GET_VARIABLE_REQ, true, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // The id goes out zero-padded to six digits, so 5 is sent as "000005", while a
            // negative value keeps its sign, as "-000005".
            RequestParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P187_VAR_ID, Value = ((int)variableId).ToString("D6") });
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P188_GET_VAR_RESP_ID });
            ResponseParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P189_GET_VAR_RESP_SUCC });
            ResponseParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.PARAMETER_ID.P190_GET_VAR_RESP_VALUE });
        }
    }
}
