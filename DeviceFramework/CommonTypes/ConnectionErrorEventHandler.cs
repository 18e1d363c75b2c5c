/*
 * Delegate type for IDeviceComm.ConnectionError, passing the sender and ConnectionErrorEventArgs.
 */
namespace DeviceFramework.CommonTypes
{
    public delegate void ConnectionErrorEventHandler(object sender, ConnectionErrorEventArgs e);
}
