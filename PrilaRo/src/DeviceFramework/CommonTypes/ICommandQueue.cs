/*
 * Queue contract: process a command, optionally in place of the current one, cancel through
 * CancelBegin and CancelEnd, and raise unsolicited messages.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    public interface ICommandQueue
    {
        void ProcessCommand(ICommand command, bool insteadOfCurrent = false);

        ResultType CancelBegin();

        void CancelEnd();

        event ResponseMessageHandler UnsolicitedMessage;
    }
}
