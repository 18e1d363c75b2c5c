using System;
using System.Collections.Generic;
using System.Threading;
using DeviceFramework.CommonTypes;
using NorlaZa;

namespace FenviLin
{
    /// <summary>
    /// The outcome of one card's transaction sequence (first GEN AC, online submit, second GEN AC)
    /// as HalBase's sequences hand it back to ProcessTransaction.
    /// </summary>
    internal class SequenceResponse
    {
        public ResultType Result { get; set; }
        public string DeviceMessage { get; set; }
        public DeviceTransactionReply DeviceTransactionReply { get; set; }
        public int? GateId { get; set; }
        public SignatureStatus SignatureStatus { get; set; }
        public TransactionResult TransactionResult { get; set; }
        public TransactionInitiationResponse TransactionInitiationResponse { get; set; }
        public TransactionCompletionResponse TransactionCompletionResponse { get; set; }
        public List<Parameter> HostTags { get; set; }
        public bool EmvFlowBypassedToCapturePin { get; set; }
    }

    /// <summary>
    /// A status text for the cashier (Pos) and one for the customer's screen (Device).
    /// </summary>
    internal class ReplyMessageType
    {
        public string Pos { get; set; }
        public string Device { get; set; }
    }

    /// <summary>
    /// A step's result with the text for the customer's screen.
    /// </summary>
    internal class DeviceResponseType
    {
        public ResultType Result { get; set; }
        public string DeviceMessage { get; set; }
        public bool IsNotCompleted => Result == null || Result.IsNotCompleted;

        public static DeviceResponseType Completed => new DeviceResponseType { Result = ResultType.Completed };

        public static DeviceResponseType Error(CommandStatusType code, string message, string deviceMessage)
        {
            return new DeviceResponseType { Result = new ResultType(code, message), DeviceMessage = deviceMessage };
        }
    }

    /// <summary>
    /// The amounts the cashier stand sends while a transaction waits for them
    /// (DeviceSetDeferredAmount). Amounts that come before the wait are kept for it; Reset drops
    /// them and ends a running wait, which then returns null.
    /// </summary>
    internal sealed class DeferredAmountsData : IDisposable
    {
        private readonly object _lock = new object();
        private DeviceDeferredAmountRequest _amounts;
        private int _resets;

        public void SetAmounts(DeviceDeferredAmountRequest amounts)
        {
            lock (_lock)
            {
                _amounts = amounts;
                Monitor.PulseAll(_lock);
            }
        }

        public DeviceDeferredAmountRequest WaitAmounts()
        {
            lock (_lock)
            {
                var resets = _resets;
                while (_amounts == null && resets == _resets)
                    Monitor.Wait(_lock);
                var amounts = _amounts;
                _amounts = null;
                return amounts;
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _amounts = null;
                _resets++;
                Monitor.PulseAll(_lock);
            }
        }

        public void Dispose()
        {
            Reset();
        }
    }
}
