/*
 * Configures which card readers the device uses through the two-card message, and lays out the
 * fields the device reports back. The request constructor turns each nullable reader flag into one
 * of three codes. The parameterless constructor creates only the twelve response slots, which
 * cover a response code, magnetic-stripe data and chip data.
 */
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class CardReaders : Command
    {
        public CardReaders(bool? msr, bool? contactless, bool? smc, bool returnParsedDataFields = true) : base(MESSAGE_ID.M41_TWO_CARD_MSGS, direction: CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            // Defaults to "1"; pass false to send "0".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P221_PARSED_DATA_FIELDS, Value = returnParsedDataFields ? "1" : "0" });
            // Each reader flag maps three ways: true to "1", false to "0", and null to "2".
            // Leaving an argument null is therefore distinct from disabling that reader.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P222_MSR_READER, Value = msr.HasValue ? (msr.Value ? "1" : "0") : "2" });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P223_CTLS_READER, Value = contactless.HasValue ? (contactless.Value ? "1" : "0") : "2" });
            // The smc flag fills the EMV reader parameter.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P224_EMV_READER, Value = smc.HasValue ? (smc.Value ? "1" : "0") : "2" });
        }

        public CardReaders() : base(MESSAGE_ID.M41_TWO_CARD_MSGS, direction: CommandDirection.FromDevice)
        {
            // No request list is built here, so this instance only describes an incoming message.
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P225_2CARD_MSG_RESPCODE }); // "2CARD_MSG_RESPCODE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P226_MSR_DATA }); // "MSR_DATA"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P227_MSR_PAN }); // "MSR_PAN"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P228_MSR_TRACK1 }); // "MSR_TRACK1"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P229_MSR_TRACK2 }); // "MSR_TRACK2"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P230_EMV_DATA }); // "EMV_DATA"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P231_EMV_PAN }); // "EMV_PAN"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P232_EMV_CARDNAME }); // "EMV_CARDNAME"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P233_EMV_CARDSEQ }); // "EMV_CARDSEQ"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P234_EMV_EXPIRATION }); // "EMV_EXPIRATION"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P235_EMV_STATUS }); // "EMV_STATUS"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P236_EMV_CARDLABEL }); // "EMV_CARDLABEL"
        }
    }
}
