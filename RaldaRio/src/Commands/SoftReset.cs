using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Resets the running step of the device as the reset type says; the type goes out as its
    /// number.
    /// </summary>
    public class SoftReset : Command
    {
        public SoftReset(ResetType resetType) : base(MESSAGE_ID.M15_SOFT_RESET, false, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P15_REQ_RESET_TYPE, Value = ((int)resetType).ToString() });
        }
    }
}
