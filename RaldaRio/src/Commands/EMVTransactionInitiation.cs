/*
 * Builds the parameter lists for the EMV transaction initiation message sent to the device. The
 * constructor fixes the timeout, application mask and initial reader source, and passes the
 * caller's update and suspend step lists through unchanged. It also names the three response ids
 * the reply is expected to carry.
 */
using RBA_SDK;
using System.Collections.Generic;

namespace RaldaRio.Commands
{
    public class EMVTransactionInitiation : CommandEMV
    {
        public EMVTransactionInitiation(string emvUpdateSteps, string emvSuspendSteps)
            : base(MESSAGE_ID.MID_EMV_TRANSACTION_INITIATION, true, CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EMV_TIMEOUT_UNSIGNED, Value = "00" }); // Wait indefinitely
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EMV_APPLICATION_MASK, Value = "0" }); // 0=PayPass/PayWave/wire, then ICC reader and finally mag stripe reader
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EMV_INITIAL_READER_SOURCE, Value = "0" }); // 0=card reader (ICC and/or Magstripe), 1=PayPass/PayWave/wire
            // Both step strings are stored exactly as given, with no check on their content,
            // length or null.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EMV_UPDATE_STEP_LIST, Value = emvUpdateSteps });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EMV_SUSPEND_STEP_LIST, Value = emvSuspendSteps });

            // Response entries carry only their ids, and their Value is left unset here.
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EMV_TRANSACTION_RESULT_STEP_A_TAG_DF1F });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_RETURN_CODE_TAG_DF8A });
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.PID_EMV_NEXT_STEP_LIST });
        }
    }
}
