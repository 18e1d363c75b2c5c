/*
 * Three link states for a device connection: connected, disconnected, or invalid.
 */
namespace DeviceFramework.CommonTypes
{
    public enum ConnectionStatusType
    {
        Connected,

        Disconnected,

        Invalid
    }
}
