using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// Sets the transaction type (sale, void, return...) as its number.
    /// </summary>
    public class SetTransactionType : Command
    {
        public SetTransactionType(TransactionType transactionType) : base(MESSAGE_ID.M14_SET_TRANSACTION_TYPE, false, CommandDirection.ToDevice)
        {
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P14_REQ_TRANSACTION_TYPE, Value = ((int)transactionType).ToString("D2") });
        }
    }
}
