/*
 * Declares the handler signature for connection error events and the error kinds, where None means
 * no error.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    public delegate void ConnectionErrorEventHandler(object sender, ConnectionErrorEventArgs e);

    public enum ConnectionErrorType
    {
        None,
        AccessDenied,
        InvalidConfiguration,
        InvalidState,
        NotSupported,
        Unexpected,
        ConnectionTimeout,
        ConnectionFailure
    }
}
