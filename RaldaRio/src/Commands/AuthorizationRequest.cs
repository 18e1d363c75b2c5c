/*
 * Describes the authorization message in two shapes, chosen by constructor. The argument-taking
 * constructor fills a to-device request list of six parameters from the caller's values plus the
 * local date. The parameterless one marks the command as from-device and only lays out twenty
 * empty response slots for the received message's values. Neither constructor sets the other list,
 * so each instance carries one direction's data.
 */
using System;
using System.Collections.Generic;

using PARAMETER_ID = RBA_SDK.PARAMETER_ID;
using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    public class AuthorizationRequest : Command
    {
        public AuthorizationRequest(Disposition disposition, string dispositionText, string pinpadSerialNumber, string posTransactionNumber, string authCode) : base(MESSAGE_ID.M50_AUTHORIZATION_REQ, false, CommandDirection.ToDevice)
        {
            RequestParameterList = new List<CommandParameter>();
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P237_AUTH_SERIAL, Value = pinpadSerialNumber });
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P238_AUTH_TRANID, Value = posTransactionNumber });
            // Approved sends "A?", and any other Disposition value sends "E?".
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P239_AUTH_DISPOSITION, Value = disposition == Disposition.Approved ? "A?" : "E?" });
            // Null, empty or all-whitespace auth codes are replaced with six spaces, so the
            // parameter is never sent blank. A non-blank code is passed as given, without trimming
            // or padding.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P240_AUTH_CODE, Value = string.IsNullOrWhiteSpace(authCode) ? "      " : authCode });
            // Taken from the local clock when the command is constructed, in two-digit year, month
            // and day form. A command built just before midnight and sent after it carries the
            // earlier day.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P241_AUTH_DATE, Value = DateTime.Now.ToString("yyMMdd") });
            // The disposition text, serial number and transaction number are all passed through
            // unchecked.
            RequestParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P242_AUTH_DISPOSITION_TEXT, Value = dispositionText });
        }

        public AuthorizationRequest() : base(MESSAGE_ID.M50_AUTHORIZATION_REQ, false, CommandDirection.FromDevice)
        {
            // The slots hold only parameter ids; their values are left unset here.
            ResponseParameterList = new List<CommandParameter>();
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P243_AUTH_RECORD_NUM }); // "AUTH_RECORD_NUM"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P244_AUTH_ERROR_CODE }); // "AUTH_ERROR_CODE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P245_AUTH_SERIAL }); // "AUTH_SERIAL"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P246_AUTH_AMOUNT }); // "AUTH_AMOUNT"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P247_AUTH_TRANID }); // "AUTH_TRANID"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P248_AUTH_CARDNAME }); // "AUTH_CARDNAME"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P249_AUTH_DISPOSITION }); // "AUTH_DISPOSITION"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P250_AUTH_CARDTYPE }); // "AUTH_CARDTYPE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P251_AUTH_CARDNBR_LEN }); // "AUTH_CARDNBR_LEN"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P252_AUTH_EXP_DATE }); // "AUTH_EXP_DATE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P253_AUTH_CCDATA }); // "AUTH_CCDATA"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P254_AUTH_CARD_BRAND }); // "AUTH_CARD_BRAND"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P255_AUTH_CARD_ISSUER }); // "AUTH_CARD_ISSUER"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P256_AUTH_FIK }); // "AUTH_FIK"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P257_AUTH_CARD_BALANCE }); // "AUTH_CARD_BALANCE"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P259_AUTH_LOYALTY_REQUEST }); // "AUTH_LOYALTY_REQUEST"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P260_AUTH_LOYALTY_CODE }); // "AUTH_LOYALTY_CODE "
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P261_AUTH_LOYALTY_CARD }); // "AUTH_LOYALTY_CARD "
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P262_AUTH_LOYALTY_PIN }); // "AUTH_LOYALTY_PIN"
            ResponseParameterList.Add(new CommandParameter { ParameterId = PARAMETER_ID.P263_AUTH_EMVTAGS }); // "AUTH_EMVTAGS"
        }
    }
}
