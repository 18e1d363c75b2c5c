/*
 * Protocol contract: SendCommand transmits, ReadyForCommand is a ManualResetEvent for readiness,
 * and OnResponseAccepted or OnResponseRejected take a verdict with an isFinal flag.
 */
using System.Threading;

namespace DeviceFramework.CommonTypes
{
    public interface ICommandProtocol
    {
        void SendCommand(ICommand command);

        void OnResponseAccepted(bool isFinal);

        void OnResponseRejected(bool isFinal);

        void Reset();

        ManualResetEvent ReadyForCommand { get; }

        event EvaluateResponseEventHandler EvaluateResponse;
    }
}
