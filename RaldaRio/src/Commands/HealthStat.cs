using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Reads (or resets and reads) the health statistics; Connection keys each value by the text
    /// after "RES_" in its id.
    /// </summary>
    public class HealthStat : Command
    {
        public HealthStat(HealthStatRequestType requestType) : base(MESSAGE_ID.M08_HEALTH_STAT, true, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P08_REQ_REQUEST_TYPE, Value = ((int)requestType).ToString() });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P08_RES_MANUFACTURE_DATE });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P08_RES_COUNT_SWIPES });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P08_RES_COUNT_RESETS });
        }
    }
}
