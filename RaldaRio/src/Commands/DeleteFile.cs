/*
 * Declares a command for the delete-file message whose constructor runs the base constructor and
 * then throws NotImplementedException.
 */
using System;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    public class DeleteFile : Command
    {
        public DeleteFile() : base(RBA_SDK.MESSAGE_ID.M64_DELETE_FILE)
        {
            throw new NotImplementedException("'DeleteFile' [MESSAGE_ID.M64_DELETE_FILE].");
        }
    }
}
