/*
 * Builds one synchronous read for any number of DFS entries, naming each entry by group and index
 * and reserving matching reply slots.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Reads DFS configuration entries; the reply holds a status, then group, index and value for
    /// each entry.
    /// </summary>
    public class ConfigurationRead : Command
    {
        public ConfigurationRead(List<Configuration.DFSParameter> dfsParameters) : base(MESSAGE_ID.M61_CONFIGURATION_READ, true, CommandDirection.ToDevice)
        {
            // Added before the loop so the status stays first, ahead of the per-entry triples.
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P61_RES_STATUS });
            // Two entries give four request parameters and seven response slots (the status plus
            // two group, index, value triples); an empty list expects only the status.
            foreach (var dfsParameter in dfsParameters)
            {
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_GROUP, Value = dfsParameter.Group });
                RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_INDEX, Value = dfsParameter.Index });
                ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_GROUP });
                ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_INDEX });
                ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.DFS_VALUE_STRING });
            }
        }
    }
}
