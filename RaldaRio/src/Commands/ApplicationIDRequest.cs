/*
 * Builds a synchronous request with no request parameters, so only the message id goes out, plus
 * one response slot for the application identifier.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Reads the application (RBA) version the device runs.
    /// </summary>
    public class ApplicationIDRequest : Command
    {
        public ApplicationIDRequest() : base(MESSAGE_ID.MSG_APPLICATION_ID, true, CommandDirection.ToDevice)
        {
            ResponseParameterList.Add(new CommandParameter { ParameterId = RBA_SDK.RESPONSE_PARAMETER_ID.RES_APPLICATION_IDENTIFIER });
        }
    }
}
