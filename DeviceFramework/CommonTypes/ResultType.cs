namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The outcome of a device operation: a status code and its message.
    /// </summary>
    public class ResultType
    {
        public CommandStatusType Code { get; set; }
        public string Message { get; set; }

        public bool IsCompleted => Code == CommandStatusType.Completed;
        public bool IsNotCompleted => !IsCompleted;
        public bool IsCancelled => Code == CommandStatusType.Cancelled || Code == CommandStatusType.CancelledByAttendant;

        /// <summary>
        /// A new completed result on every read, so a caller that changes it changes no other.
        /// </summary>
        public static ResultType Completed => new ResultType(CommandStatusType.Completed, null);

        public ResultType()
        {
        }

        public ResultType(CommandStatusType code, string message = null)
        {
            Code = code;
            Message = message;
        }

        /// <summary>
        /// Throws a ResultException for a result that is not completed; a cancelled one carries the
        /// locale's cancel text when it has no message of its own.
        /// </summary>
        public void ThrowIfResultNotCompleted(Locale locale)
        {
            if (IsCompleted) return;
            if (IsCancelled && string.IsNullOrEmpty(Message) && locale != null)
                throw new ResultException(Code, locale.TransactionCancelled);
            throw new ResultException(this);
        }

        public override string ToString() => string.IsNullOrEmpty(Message) ? $"Code: '{Code}'" : $"Code: '{Code}', Message: '{Message}'";
    }
}
