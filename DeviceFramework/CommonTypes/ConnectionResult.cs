namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The outcome of a connect, disconnect or reconnect.
    /// </summary>
    public class ConnectionResult
    {
        public ConnectionStatusType Status { get; set; }
        public ConnectionErrorType Error { get; set; }
        public string ErrorMessage { get; set; }

        public override string ToString() => string.IsNullOrEmpty(ErrorMessage) ? $"Status: '{Status}'" : $"Status: '{Status}', Error: '{Error}', Message: '{ErrorMessage}'";
    }
}
