/*
 * Declares the handler signature for events that carry ResponseMessageEventArgs.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    public delegate void ResponseMessageHandler(object sender, ResponseMessageEventArgs e);
}
