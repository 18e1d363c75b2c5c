/*
 * Declares the connection status event handler and the values Connected, Disconnected and Invalid.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);

    public enum ConnectionStatusType
    {
        Connected,
        Disconnected,
        Invalid
    }
}
