/*
 * Builds one synchronous write for a list of DFS entries, each sent as a group, index and value
 * triple.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Writes DFS configuration entries (group, index, value each); the reply is a status.
    /// </summary>
    public class ConfigurationWrite : Command
    {
        public ConfigurationWrite(List<Configuration.DFSParameter> dfsParameters) : base(MESSAGE_ID.M60_CONFIGURATION_WRITE, true, CommandDirection.ToDevice)
        {
            // Triples keep list order, so two entries send group, index, value, group, index,
            // value; an empty list sends only the message.
            foreach (var dfsParameter in dfsParameters)
            {
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_GROUP, Value = dfsParameter.Group });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_INDEX, Value = dfsParameter.Index });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_VALUE_STRING, Value = dfsParameter.Value });
            }
            // A single status slot is read back whatever the entry count.
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P60_RES_STATUS });
        }
    }
}
