/*
 * Processes commands, reports IsCommandInProcess, cancels in two calls (CancelBegin, CancelEnd)
 * and raises UnsolicitedMessage.
 */
namespace DeviceFramework.CommonTypes
{
    public interface ICommandQueue
    {
        bool IsCommandInProcess { get; }

        void ProcessCommand(ICommand command, bool insteadOfCurrent = false);

        ResultType CancelBegin();

        void CancelEnd(Locale locale);

        event ResponseMessageHandler UnsolicitedMessage;
    }
}
