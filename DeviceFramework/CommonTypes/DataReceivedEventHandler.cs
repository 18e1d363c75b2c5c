/*
 * Delegate type for IDeviceComm.DataReceived, passing the sender and DataReceivedEventArgs.
 */
namespace DeviceFramework.CommonTypes
{
    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
