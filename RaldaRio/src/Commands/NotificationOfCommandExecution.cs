/*
 * Declares a command for the contactless-notify message; its constructor calls the base
 * constructor and then throws NotImplementedException.
 */
using System;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class NotificationOfCommandExecution : Command
    {
        public NotificationOfCommandExecution() : base(RBA_SDK.MESSAGE_ID.M36_CONTACTLESS_NOTIFY)
        {
            throw new NotImplementedException("'NotificationOfCommandExecution' [MESSAGE_ID.M36_CONTACTLESS_NOTIFY].");
        }
    }
}
