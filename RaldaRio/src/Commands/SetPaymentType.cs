using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Forces the payment type on the device; the type goes out as its letter ("A" debit, "B"
    /// credit...).
    /// </summary>
    public class SetPaymentType : Command
    {
        public SetPaymentType(ForcePaymentType forcePaymentType, PaymentType paymentType) : base(MESSAGE_ID.M04_SET_PAYMENT_TYPE, true, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P04_REQ_FORCE_PAYMENT_TYPE, Value = ((int)forcePaymentType).ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P04_REQ_PAYMENT_TYPE, Value = ((char)paymentType).ToString() });
        }
    }
}
