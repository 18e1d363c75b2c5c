namespace RaldaRio.Commands
{
    /// <summary>
    /// A line for the client log; hasLogHeader is true when the text already carries its own header
    /// (the SDK's trace lines).
    /// </summary>
    public class LogMessage : Command
    {
        public string Message { get; private set; }

        public LogMessage(string message, bool hasLogHeader) : base(Constants.LogMessage, false, CommandDirection.Message)
        {
            Message = message;
            HasLogHeader = hasLogHeader;
        }
    }
}
