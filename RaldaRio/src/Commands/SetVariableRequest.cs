/*
 * Builds the message that sets a device variable. The argument constructor sends the id and the
 * new value, while the parameterless one lays out reply slots for the current id and value.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class SetVariableRequest : Command
    {
        public SetVariableRequest(VariableId variableId, string data, bool sendResponseMesaage) : base(MESSAGE_ID.M28_RUN_VARIABLE_SCRIPT, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // A true flag sends "1" and false sends "9"; no other value is produced.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P182_VAR_RESP, Value = sendResponseMesaage ? "1" : "9" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P183_VAR_ID, Value = ((int)variableId).ToString("D6") });
            // data is sent as given, with no length check or padding.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P184_VAR_VALUE, Value = data });
        }

        public SetVariableRequest() : base(MESSAGE_ID.M28_RUN_VARIABLE_SCRIPT, direction: CommandDirection.FromDevice)
        {
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P185_CURR_VAR_ID });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P186_CURR_VAR_VALUE });
        }
    }
}
