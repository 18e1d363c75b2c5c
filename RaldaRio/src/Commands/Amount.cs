using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Sends the amount and the cashback, both in cents: 12.50 goes out as "1250".
    /// </summary>
    public class Amount : Command
    {
        public Amount(decimal amount, decimal cashback) : base(MESSAGE_ID.M13_AMOUNT, false, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P13_REQ_AMOUNT, Value = ((long)(amount * 100)).ToString() });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P13_REQ_CASHBACK, Value = ((long)(cashback * 100)).ToString() });
        }
    }
}
