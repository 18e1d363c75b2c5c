/*
 * Declares a run-script command whose constructor calls the base constructor and then throws
 * NotImplementedException.
 */
using System;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class RunScript : Command
    {
        public RunScript() : base(RBA_SDK.MESSAGE_ID.M26_RUN_SCRIPT)
        {
            throw new NotImplementedException("'RunScript' [MESSAGE_ID.M26_RUN_SCRIPT].");
        }
    }
}
