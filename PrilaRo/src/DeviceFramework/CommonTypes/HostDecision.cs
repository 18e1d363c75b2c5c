/*
 * Byte-backed host decision values; HostAuthorized is 0 and therefore the default.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    public enum HostDecision : byte
    {
        HostAuthorized = 0,
        HostDeclined,
        FailedToConnect,
        UnableToConnectForceDeclineAAC
    }
}
