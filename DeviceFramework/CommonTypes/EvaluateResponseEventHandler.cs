/*
 * Delegate type for ICommandProtocol.EvaluateResponse, passing the sender and
 * EvaluateResponseEventArgs.
 */
namespace DeviceFramework.CommonTypes
{
    public delegate void EvaluateResponseEventHandler(object sender, EvaluateResponseEventArgs e);
}
