/*
 * Delegate type for ICommandQueue.UnsolicitedMessage, passing the sender and
 * ResponseMessageEventArgs.
 */
namespace DeviceFramework.CommonTypes
{
    public delegate void ResponseMessageHandler(object sender, ResponseMessageEventArgs e);
}
