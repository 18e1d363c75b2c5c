/*
 * Delegate type for IDeviceComm.ConnectionStatusChanged, passing the sender and
 * ConnectionStatusEventArgs.
 */
namespace DeviceFramework.CommonTypes
{
    public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
}
