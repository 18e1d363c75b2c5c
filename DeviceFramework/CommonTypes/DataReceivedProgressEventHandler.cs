/*
 * Delegate type for IDeviceComm.DataReceivedProgress, passing the sender and
 * DataReceivedProgressEventArgs.
 */
namespace DeviceFramework.CommonTypes
{
    public delegate void DataReceivedProgressEventHandler(object sender, DataReceivedProgressEventArgs e);
}
