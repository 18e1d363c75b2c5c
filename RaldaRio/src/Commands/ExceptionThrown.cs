using System;

namespace RaldaRio.Commands
{
    /// <summary>
    /// An exception to report, with the command that raised it (if any).
    /// </summary>
    public class ExceptionThrown : Command
    {
        public Exception Ex { get; private set; }

        public Command Cmd { get; private set; }

        public ExceptionThrown(Exception ex, Command cmd = null) : base(Constants.ExceptionThrown, false, CommandDirection.Message)
        {
            Ex = ex;
            Cmd = cmd;
        }
    }
}
