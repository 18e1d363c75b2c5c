/*
 * Declares a survey command whose constructor calls the base constructor and then throws
 * NotImplementedException.
 */
using System;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class Survey: Command
    {
        public Survey() : base(RBA_SDK.MESSAGE_ID.M40_SURVEY)
        {
            throw new NotImplementedException("'Survey' [MESSAGE_ID.M40_SURVEY].");
        }
    }
}
