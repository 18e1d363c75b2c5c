/*
 * Classifies why connecting or staying connected failed, with None meaning there is no error.
 */
namespace DeviceFramework.CommonTypes
{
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
