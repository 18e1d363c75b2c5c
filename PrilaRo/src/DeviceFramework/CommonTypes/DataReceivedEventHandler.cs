/*
 * Declares handler signatures for received-data events and for received-data progress events.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
    public delegate void DataReceivedProgressEventHandler(object sender, DataReceivedProgressEventArgs e);
}
