/*
 * Handles every terminal response and service result for one payment transaction in a single
 * locked method, updating the shared transaction state and picking the state machine's next step.
 * Each case reads parameters from the command's response list, stores them in _state, may queue
 * more terminal requests through _cmdMgr, and usually writes _state.NextStep for the state machine
 * to run. Several request chains are driven only by responses: service code leads to the PAN,
 * contactless magstripe goes from AID to device type to PAN, and signature capture goes from
 * options to response to blocks. Host results arrive as parameters written as "name|value"
 * strings. They fill _state.Reply and set DispositionHost, and for EMV they build the reply tags
 * sent back to the kernel. Waiting threads are released through _synchAttendantCancelled,
 * _synchIIASBINLookup and _multipleEventWait, so the order in which responses arrive decides which
 * branch answers the kernel and when.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using RaldaRio;
using RaldaRio.Commands;
using NorlaZa;
using EMVTag = RaldaRio.EMVTag;

namespace TalroRia
{
    public partial class Transaction : IDisposable
    {
        /// <summary>
        /// Single entry point for every terminal response and service result. It runs under
        /// _synchCallBack, so only one response changes _state at a time. The command's Name picks
        /// the branch, and most branches end by putting the following step in _state.NextStep.
        /// </summary>
        public void CallBack(Object command)
        {
            // The try wraps the whole lock, so any exception thrown inside a branch is logged with
            // its full text before it leaves CallBack. This covers First() finding no matching
            // parameter, Find() returning null before .Value, int.Parse or decimal.Parse on bad
            // text, and a failed cast.
            try
            {
                // Many branches call Thread.Sleep for 150 ms to 6 seconds while this lock is held.
                // A second response that arrives during one of those pauses blocks here until the
                // first finishes, so responses are always handled strictly one after another, and
                // a branch never sees _state change under it.
                lock (_synchCallBack)
                {
                    // A null command is only logged here. The switch below still reads cmd.Name,
                    // so a null reaching it throws and is rethrown by the outer catch.
                    var cmd = command as Command;
                    // The Name is logged before the disposal check, so responses that arrive after
                    // disposal still appear in the log. A command with a null Name is logged as
                    // "[null]", and the switch then matches no case for it.
                    WriteLog(cmd == null
                                 ? "Transaction.CallBack: Error. Command is null."
                                : String.Format("Transaction.CallBack: Command.Name: '{0}'", cmd.Name ?? "[null]"));

                    // A null _state means the transaction is already disposed, so late responses
                    // are dropped before any branch can touch the state.
                    if (_state == null)
                    {
                        WriteLog("Transaction.CallBack: Warning: Transaction Callback has been called on " +
                                 "the transaction that is already disposed.");
                        // Returning here releases the lock at once. Nothing is queued and NextStep
                        // is not written, so the late response has no effect on the transaction or
                        // the terminal.
                        return;
                    }

                    // A Name that matches no case passes through the switch without effect,
                    // leaving _state and NextStep as they were. Most cases read their parameters
                    // with First() or Find(), so a response that lacks an expected parameter
                    // throws into the outer catch rather than being half applied.
                    switch (cmd.Name)
                    {
                        // An Offline response only signals the attendant cancel handle. No reply
                        // field or next step is written, so what happens after an attendant cancel
                        // is left to the thread that waits on that handle.
                        case "Offline":
                            {
                                // Releases whoever is waiting on the attendant cancel exactly
                                // once. The field is cleared so a second "Offline" does not Set
                                // the same handle again.
                                if (_synchAttendantCancelled != null)
                                {
                                    _synchAttendantCancelled.Set();
                                    _synchAttendantCancelled = null;
                                }
                            }
                            break;
                        // An Online response is accepted and changes nothing.
                        case "Online":
                            {
                            }
                            break;
                        // Payment type selection needs the pinpad during an EMV read, so this
                        // branch only acts on non-EMV reads.
                        case "SetPaymentType":
                            {
                                // We can't do this on EMV since the pinpad is needed for selection
                                if (_state.IsEMV)
                                {
                                    break;
                                }

                                // The enum name of the chosen type, for example DEBIT, is shown as
                                // it is on the first prompt line. From here on, cmd refers to the
                                // queued prompt request and no longer to the SetPaymentType
                                // response.
                                cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", _state.PaymentType.ToString());
                                _cmdMgr.EnqueueRequest(cmd);

                                // The chosen payment type stays on the prompt line for 1.5 seconds
                                // before the flow moves on. The lock is held during this wait.
                                Thread.Sleep(1500);

                                // Debit needs PIN entry before the options step. Every other type
                                // goes straight to options.
                                if (_state.PaymentType == PaymentType.DEBIT)
                                {
                                    // The PINEntry case below, on status "0", also moves to
                                    // OptionsProcess. A debit swipe therefore reaches the options
                                    // step only after the PIN, while credit and the other types
                                    // reach it at once.
                                    _state.NextStep = new StateMachine.Data { NextStep = "MSRPINEntry" };
                                }
                                else
                                {
                                    _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                }
                            }
                            break;
                        // Card removal is resolved here. Vendor tags 1003 and 1010, stored by the
                        // EMVAuthorizationConfirmationResponse case, the host and card
                        // dispositions, and flags set by earlier branches together decide whether
                        // the sale ends, the card read is retried, or a waiter on
                        // _multipleEventWait is released.
                        case "CardStatus":
                            {
                                // "R" in the card status parameter is the only value that starts
                                // the removal handling below. Other values only matter on an IUP
                                // that is not a combined reader. First() throws if the parameter
                                // is missing.
                                if (cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_CARD_STATUS).Value.Equals("R"))
                                {
                                    // The checks below run in priority order. The quick chip
                                    // removal flag wins over a bad read, and a bad read wins over
                                    // the vendor tag 1003 status.
                                    if (_state.EMVQuickChipCardRemoval)
                                    {
                                        // EMVQuickChipCardRemoval is set by the quick chip "U"
                                        // status step. After a quick chip read, removing the card
                                        // moves to the deferred amount wait instead of ending the
                                        // sale, and none of the checks below are made.
                                        _state.NextStep = new StateMachine.Data { NextStep = "DeferredAmountWait" };
                                    }
                                    else if (_state.EMVBadRead)
                                    {
                                        // The terminal is first resumed to its last condition, and
                                        // then the card read step is scheduled again below. The
                                        // reset response itself has no case in this switch.
                                        cmd = new SoftReset(ResetType.RESUME_TO_LAST_CONDITION);
                                        _cmdMgr.EnqueueRequest(cmd);
                                        // Counts bad chip reads across retries. On the third one,
                                        // the counter resets and only the magnetic stripe stays
                                        // enabled. With a count of 2 before this read, the
                                        // increment gives 3, so chip and contactless are turned
                                        // off.
                                        if (++_state.EMVBadReadCount == 3)
                                        {
                                            _state.EMVBadReadCount = 0;
                                            _state.IsMSRAllowed = true;
                                            _state.IsEMVAllowed = false;
                                            _state.IsCLSAllowed = false;
                                        }
                                        // Every bad chip read retries the card read, whether or
                                        // not the counter reached 3. Only the allowed interfaces
                                        // differ. With a count of 0 before this read, the
                                        // increment gives 1, and chip, contactless and swipe keep
                                        // their current settings for the retry.
                                        _state.NextStep = new StateMachine.Data { NextStep = "CardReadRequest" };
                                    }
                                    else if (_state.VendorTag1003.Value.Equals("E"))
                                    {
                                        // "CNSUP" disables the chip interface and restarts the
                                        // card read, so the next attempt can only use the
                                        // remaining interfaces.
                                        if (_state.VendorTag1010.Value.Equals("CNSUP"))
                                        {
                                            cmd = new SoftReset(ResetType.RESUME_TO_LAST_CONDITION);
                                            _cmdMgr.EnqueueRequest(cmd);
                                            _state.IsEMVAllowed = false;
                                            _state.NextStep = new StateMachine.Data { NextStep = "CardReadRequest" };
                                        }
                                        else
                                        {
                                            // The host approved but the card declined offline. The
                                            // reply is turned into a failure and its earlier
                                            // description is kept inside the new text. The waiter
                                            // on "CardStatus" is then released.
                                            if (_state.DispositionHost == Disposition.APPROVED && _state.DispositionCard == Disposition.DECLINED_HARD)
                                            {
                                                // A response of "Fail" with responsecode "1" is the
                                                // failure pair used throughout this method for
                                                // declines and user cancels, while "Error" with
                                                // responsecode "2" marks unexpected values and
                                                // service exceptions.
                                                _state.Reply.responsecode = "1";
                                                _state.Reply.response = "Fail";
                                                _state.Reply.description = "Approved online\r\nChip Declined offline\r\nPosted VOID to gateway: '" +
                                                                           _state.Reply.description + "'";
                                                _state.Reply.approved = "N";
                                                if (_multipleEventWait != null)
                                                {
                                                    // No NextStep is set in this branch. The transaction
                                                    // moves on from whatever thread waits on the
                                                    // "CardStatus" event, and the reply already holds
                                                    // the failure text written here.
                                                    _multipleEventWait.Set("CardStatus");
                                                }
                                            }
                                            else
                                            {
                                                // PreserveReply keeps a reply that another branch
                                                // has already filled, such as the surcharge abort or
                                                // the quick chip cancel. Without this check, the
                                                // generic failure text would overwrite it.
                                                if (!_state.PreserveReply)
                                                {
                                                    _state.Reply.response = "Fail";
                                                    _state.Reply.responsecode = "1";
                                                    // The 1010 code picks the description shown to the
                                                    // caller. The codes checked here are the same five
                                                    // that the confirmation response case treats as a
                                                    // cancel on the USB contactless reader source, plus
                                                    // CNSUP handled above.
                                                    if (_state.VendorTag1010.Value.Equals("CRPRE"))
                                                    {
                                                        _state.Reply.description = "User removed card";
                                                    }
                                                    else if (_state.VendorTag1010.Value.Equals("CAN"))
                                                    {
                                                        _state.Reply.description = "User cancelled";
                                                    }
                                                    else if (_state.VendorTag1010.Value.Equals("APBLK"))
                                                    {
                                                        _state.Reply.description = "Application Blocked";
                                                    }
                                                    else if (_state.VendorTag1010.Value.Equals("CABLK"))
                                                    {
                                                        _state.Reply.description = "Card Blocked";
                                                    }
                                                    else
                                                    {
                                                        // Any 1010 code not listed above is passed through
                                                        // verbatim, so unknown kernel codes still reach the
                                                        // reply.
                                                        _state.Reply.description = "Error: '" + _state.VendorTag1010.Value + "'";
                                                    }

                                                }

                                                // Moves to End only if no cancel or end path is
                                                // already running. Otherwise End could be scheduled
                                                // twice.
                                                if (!_state.AttendantCancelled && !_state.UserCancelled && !_state.EndProcessed)
                                                {
                                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                                }
                                            }
                                        }
                                    }
                                    else if (_state.DispositionHost == Disposition.APPROVED && _state.DispositionCard == Disposition.DECLINED_HARD)
                                    {
                                        // The same approved-online, declined-offline handling as
                                        // under vendor tag "E", reached when 1003 is not "E" and
                                        // neither the quick chip removal flag nor a bad read
                                        // applied. The description keeps the earlier host text
                                        // inside the quotes.
                                        _state.Reply.responsecode = "1";
                                        _state.Reply.response = "Fail";
                                        _state.Reply.description = "Approved online\r\nChip Declined offline\r\nPosted VOID to gateway: '" +
                                                                   _state.Reply.description + "'";
                                        _state.Reply.approved = "N";
                                        if (_multipleEventWait != null)
                                        {
                                            _multipleEventWait.Set("CardStatus");
                                        }
                                    }
                                    else if (_state.DispositionHost == Disposition.UNKNOWN &&
                                                   _state.DispositionCard == Disposition.DECLINED_HARD)
                                    {
                                        // The CardReadRequest branch for an unknown card sets
                                        // exactly this pair, host UNKNOWN and card DECLINED_HARD,
                                        // and writes its reply there. So does the offline chip
                                        // decline path of the confirmation response. Here only the
                                        // waiter is released, and the reply already written is
                                        // left as it is.
                                        if (_multipleEventWait != null)
                                        {
                                            _multipleEventWait.Set("CardStatus");
                                        }
                                    }
                                    else if (_state.VendorTag1003.Value.Equals("D"))
                                    {
                                        //Card removed, we are done
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                    else if (_state.VendorTag1003.Value.Equals("A"))
                                    {
                                        // A signature that was put off until card removal is
                                        // captured now. Otherwise the sale is finished.
                                        if (_state.SignatureStatus == SignatureStatus.DELAYED)
                                        {
                                            // SignatureCapture is chosen only when the host result
                                            // set SignatureStatus to DELAYED. A PRESENT or NONE
                                            // status ends the sale here, because a device capture
                                            // does not wait for card removal.
                                            _state.NextStep = new StateMachine.Data { NextStep = "SignatureCapture" };
                                        }
                                        else
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }
                                    }
                                    else if (_state.VendorTag1003.Value.Equals("F"))
                                    {
                                        // Fallback to swipe happens only once. UnableToFallback is
                                        // set when the kernel reports that it cannot fall back.
                                        if (!_state.UnableToFallback)
                                        {
                                            // fallback case
                                            _state.CardSource = CardSource.MAG_STRIPE_CARD_READER;
                                            // EMVBadRead makes the MSRPrimaryAccountNumber case
                                            // apply its Amex check on unattended terminals.
                                            // Setting 1010 to the five ASCII bytes of CNSUP lets
                                            // later CNSUP checks treat the chip interface as
                                            // unusable. No NextStep is set, because the
                                            // ServiceCode response continues the flow from the
                                            // track 2 service code.
                                            _state.EMVBadRead = true;
                                            _state.VendorTag1010 = new EMVTag(0x1010, new[] { (byte)'C', (byte)'N', (byte)'S', (byte)'U', (byte)'P' });
                                            cmd = new ServiceCode(VariableId.PV_TRACK2_SERVICE_CODE);
                                            _cmdMgr.EnqueueRequest(cmd);
                                        }
                                    }
                                    else if (_state.VendorTag1003.Value.Equals("C"))
                                    {
                                        //User cancelled with card present
                                        // code the card accordingly
                                        _state.DispositionCard = Disposition.DECLINED_CHIP;

                                        // The "309" text is the same prompt line that the
                                        // QCConfirmAmount branch sends before moving to EMV
                                        // authorization.
                                        _cmdMgr.EnqueueRequest(
                                            new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "309"));

                                        // A cancel with the card still inserted goes on to
                                        // authorization with the card disposition set to
                                        // DECLINED_CHIP. For a refund, the
                                        // EMVAuthorizationSvcResult case sees that disposition,
                                        // skips the signature decision and ends the sale.
                                        _state.NextStep = new StateMachine.Data { NextStep = "EMVAuthorizationRequest" };
                                    }
                                    else
                                    {
                                        //Card removed, we are done
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                }
                                else if ((_cmdMgr.IsIUP && !_cmdMgr.IsCombinedReader))
                                {
                                    // The extended overall status is read only on an IUP that is
                                    // not a combined reader, and First() throws if it is absent.
                                    // Any value other than "98" leaves the state unchanged and
                                    // sets no next step.
                                    var value = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_OVERALL_STATUS_EX).Value;
                                    if (value == "98")
                                    {
                                        // The 3-second waits on either side of the prompt give the
                                        // terminal time to show the fallback message before the
                                        // read restarts. The lock is held for all 6 seconds.
                                        Thread.Sleep(3000);
                                        _cmdMgr.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "Fallback - Please Swipe Card"));
                                        Thread.Sleep(3000);

                                        // These flags match the third bad chip read: only the
                                        // magnetic stripe stays enabled. EMVBadRead also makes an
                                        // Amex PAN end the sale in the MSRPrimaryAccountNumber
                                        // case on an unattended terminal.
                                        _state.IsMSRAllowed = true;
                                        _state.IsEMVAllowed = false;
                                        _state.IsCLSAllowed = false;
                                        _state.EMVBadRead = true;
                                        _state.NextStep = new StateMachine.Data { NextStep = "CardReadRequest" };
                                    }
                                }                                
                            }
                            break;
                        case "HardReset":
                            {
                                // A hard reset that arrives during EMV step "I" restarts the
                                // terminal application. A hard reset at any other step is ignored.
                                if (_state.EMVStatus != null &&
                                        _state.EMVStatus.CurrentStep.Equals("I"))
                                {
                                    var ignored = new SoftReset(ResetType.RESTART_TO_APPLICATION);
                                    // No case in this switch handles the SoftReset name, so the
                                    // terminal's answer to this restart passes through the switch
                                    // unchanged. NextStep is also not written here.
                                    _cmdMgr.EnqueueRequest(ignored);
                                }
                            }
                            break;
                        // Signature capture starts by asking for the capture options. The
                        // SignatureData branch chains the remaining requests.
                        case "SignatureRequest":
                            {
                                // The SignatureRequest response carries nothing that is read. Only
                                // the options request is queued, and no next step is set, because
                                // the SignatureData chain ends by scheduling the upload itself.
                                cmd = new SignatureData(VariableId.PV_SIGNATURE_CAPTURE_OPTIONS);
                                _cmdMgr.EnqueueRequest(cmd);
                            }
                            break;
                        case "NumericInputRequest":
                            {
                                // Exit type "0" is a normal entry, "1" is a cancel, and anything
                                // else is reported as an error with the raw value.
                                var exitType = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_EXIT_TYPE_EX).Value;
                                // Only the tip-other and cashback-other steps use the entered
                                // value. On any other current step, a normal exit sets no next
                                // step and only refreshes the line items.
                                if (exitType.Equals("0"))
                                {
                                    if (_state.CurrentStep.Equals("CommonTipOther"))
                                    {
                                        decimal decimalAmount = 0.0m;
                                        // The terminal returns the amount in cents. If parsing
                                        // fails, TryParse leaves 0, so a bad value becomes a zero
                                        // tip. For example, "1250" becomes 12.50.
                                        decimal.TryParse(cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_INTEGER_VALUE_EX).Value, out decimalAmount);
                                        
                                        decimalAmount = decimalAmount / 100.0m;

                                        // An additional tip is kept apart from the base tip. Both
                                        // are added to TotalAmount, and the reply reports their
                                        // sum.
                                        if (_state.TipIsAdditional)
                                        {
                                            _state.AdditionalTip = decimalAmount;
                                        }
                                        else
                                        {
                                            _state.Tip = decimalAmount;
                                        }

                                        // TotalAmount goes up now. The confirm step takes the same
                                        // amount back off if the customer rejects it.
                                        _state.TotalAmount += decimalAmount;
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonTipConfirm" };                                        
                                    }
                                    else if (_state.CurrentStep.Equals("CommonCashbackOther"))
                                    {
                                        decimal decimalAmount = 0.0m;
                                        // Same cents conversion as the tip: "2000" becomes a 20.00
                                        // cashback.
                                        decimal.TryParse(cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_INTEGER_VALUE_EX).Value, out decimalAmount);

                                        decimalAmount = decimalAmount / 100.0m;

                                        // Cashback is kept apart from the purchase, so that the
                                        // EMV "I" status step can send TotalAmount minus Cashback
                                        // as the purchase and Cashback as the second amount. A
                                        // 20.00 entry on a 40.00 total makes TotalAmount 60.00 and
                                        // Cashback 20.00.
                                        _state.Cashback = decimalAmount;

                                        _state.TotalAmount += decimalAmount;
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonCashbackConfirm" };
                                    }

                                    // Refreshes the line item display after an entered tip or
                                    // cashback. This runs whichever of the two steps was current.
                                    ShowLineItems();
                                }
                                else if (exitType.Equals("1"))
                                {
                                    // cancel
                                    _state.UserCancelled = true;
                                    // UserCancelled also stops the CardStatus removal branch from
                                    // scheduling End a second time, because that branch checks it
                                    // before moving to End.
                                    _state.Reply.response = "Fail";
                                    _state.Reply.responsecode = "1";
                                    _state.Reply.description = "User cancelled";
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };                                    
                                }
                                else
                                {
                                    // something wrong
                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = "Exit type = '" + exitType + "'";
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };                                    
                                }
                            }
                            break;
                        case "CardReadRequest":
                            {
                                // The first character of the card source parameter is cast to the
                                // CardSource enum, so the enum values are character codes. A null
                                // or empty value maps to NO_CARD_SOURCE.
                                var cardSource = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_CARD_SOURCE).Value;
                                _state.CardSource = cardSource != null && cardSource.Length >= 1 ? (CardSource)Enum.ToObject(typeof(CardSource), (ushort)cardSource[0]) : CardSource.NO_CARD_SOURCE;
                                // A null read result becomes "", so the branches below never call
                                // Equals on null. "" is then treated as an unexpected result.
                                var result = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_CARD_READ_RESULT).Value ?? "";
                                // Result "0" is a successful read and is handled in the else part
                                // at the end of this case. Every other value is a failure, cancel
                                // or limit error, handled by the chain of checks below in the
                                // order written.
                                if (!result.Equals("0"))
                                {
                                    // Result "A" disables chip and contactless and reads the card
                                    // again, so only a swipe can follow.
                                    if (result.Equals("A"))
                                    {
                                        // The source is cleared so that the retried read sets it
                                        // again from the next response, rather than keeping the
                                        // failed interface.
                                        _state.CardSource = CardSource.NO_CARD_SOURCE;
                                        _state.EMVBadRead = true;
                                        _state.IsEMVAllowed = false;                //Need to force swipe
                                        _state.IsCLSAllowed = false;                //Need to force swipe

                                        // Please insert card try again
                                        cmd = new FormEntryRequest("MSGTHICK.K3Z", "PROMPTLINE1", "Please use Magnetic Strip");
                                        _cmdMgr.EnqueueRequest(cmd);
                                        _state.NextStep = new StateMachine.Data { NextStep = "CardReadRequest" };
                                    }
                                    else if (result.Equals("1"))
                                    {
                                        // A failed contact-chip read only asks the user to remove
                                        // the card. The break skips setting NextStep, so the flow
                                        // waits for the CardStatus removal response, where
                                        // EMVBadRead drives the retry.
                                        if (_state.CardSource == CardSource.ICC_CONTACT_SLOT)
                                        {
                                            _state.CardSource = CardSource.NO_CARD_SOURCE;
                                            _state.EMVBadRead = true;

                                            // cancel
                                            cmd = new FormEntryRequest("MSGTHICK.K3Z", "PROMPTLINE1", "Please remove card\nBad card read");
                                            _cmdMgr.EnqueueRequest(cmd);
                                            break;
                                        }
                                        else if (_state.CardSource == CardSource.CLESS_INTERFACE)
                                        {
                                            _state.CardSource = CardSource.NO_CARD_SOURCE;

                                            // If the kernel already asked for another interface
                                            // (EMV status "g"), the code moves straight to swipe.
                                            // Otherwise swipe is forced only on the third
                                            // contactless failure.
                                            if (_state.CLESSSwitchInterface)
                                            {
                                                // The contactless counter is reset so that a later
                                                // contactless attempt starts counting from zero.
                                                // Chip allowance is not changed here, so a chip
                                                // insert can still be used on the retry along with
                                                // the swipe.
                                                _state.CLESSBadReadCount = 0;
                                                _state.IsMSRAllowed = true;
                                                _state.IsCLSAllowed = false;
                                            }
                                            else
                                            {
                                                // Counts failed taps. With a count of 2 before this
                                                // read, the increment gives 3, so the counter resets
                                                // and only the magnetic stripe stays enabled.
                                                if (++_state.CLESSBadReadCount == 3)
                                                {
                                                    // Unlike the interface-switch path, this one also
                                                    // sets EMVBadRead and turns the chip off. The Amex
                                                    // check on the PAN therefore applies, and the next
                                                    // read can only be a swipe.
                                                    _state.CLESSBadReadCount = 0;
                                                    _state.EMVBadRead = true;
                                                    _state.IsMSRAllowed = true;
                                                    _state.IsEMVAllowed = false;                //Need to force swipe
                                                    _state.IsCLSAllowed = false;                //Need to force swipe

                                                    // Please insert card try again
                                                    cmd = new FormEntryRequest("MSGTHICK.K3Z", "PROMPTLINE1", "Please use Magnetic Strip");
                                                    _cmdMgr.EnqueueRequest(cmd);
                                                }
                                            }
                                        }
                                        else if (_state.CardSource == CardSource.NO_CARD_SOURCE)
                                        {
                                            //Terminate here
                                            _state.EMVReplyTags = new List<EMVTag>();
                                            // Each tag value is built from two ASCII characters:
                                            // tag 1011 gets "05" and tag 8A gets "Z1". The
                                            // resulting list holds only these two tags.
                                            var tagData = new byte[2];
                                            tagData = "05".ToCharArray(0, 2).Select(character => (byte)character).ToArray();
                                            _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));

                                            tagData = "Z1".ToCharArray(0, 2).Select(character => (byte)character).ToArray();
                                            _state.EMVReplyTags.Add(new EMVTag(0x8A, tagData));

                                            // EMVResponseSent is set before the response is
                                            // queued, so the EMV status "R" branch does not send a
                                            // second authorization response.
                                            _state.EMVResponseSent = true;
                                            // Host UNKNOWN with card DECLINED_HARD is the pair
                                            // that the CardStatus removal branch checks to release
                                            // the "CardStatus" waiter without touching the reply
                                            // written below.
                                            _state.DispositionHost = Disposition.UNKNOWN;
                                            _state.DispositionCard = Disposition.DECLINED_HARD;

                                            // No host authorization happens on this path, so the
                                            // kernel is answered at once with only the two tags
                                            // built above.
                                            cmd = new EMVAuthorizationResponse(_state.EMVReplyTags);
                                            _cmdMgr.EnqueueRequest(cmd);

                                            cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "Declined - Unknown card");
                                            _cmdMgr.EnqueueRequest(cmd);

                                            // Gives the decline message time to show before End
                                            // runs.
                                            Thread.Sleep(3000);

                                            _state.Reply.response = "Fail";
                                            _state.Reply.responsecode = "1";
                                            _state.Reply.description = "Unknown card";

                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                            break;
                                        }

                                        // Contactless and other non-chip failures reach this point
                                        // and retry the card read with the interface flags set
                                        // above.
                                        _state.NextStep = new StateMachine.Data { NextStep = "CardReadRequest" };
                                    }
                                    else if (result.Equals("2"))
                                    {
                                        // cancel
                                        _state.UserCancelled = true;
                                        _state.Reply.response = "Fail";
                                        _state.Reply.responsecode = "1";
                                        _state.Reply.description = "User cancelled";
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };        
                                    }
                                    else if (result.Equals("4"))
                                    {
                                        // Results "4" and "5" are the two contactless limit
                                        // failures. Both are marked as user cancels with
                                        // responsecode "1", so the CardStatus removal branch does
                                        // not schedule End again.
                                        _state.UserCancelled = true;
                                        _state.Reply.response = "Fail";
                                        _state.Reply.responsecode = "1";
                                        _state.Reply.description = "Contactless card transaction limit exceeded";
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };                                    
                                    }
                                    else if (result.Equals("5"))
                                    {
                                        _state.UserCancelled = true;
                                        _state.Reply.response = "Fail";
                                        _state.Reply.responsecode = "1";
                                        _state.Reply.description = "Contactless max. transaction limit exceeded";
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                    else
                                    {
                                        // something wrong
                                        _state.Reply.response = "Error";
                                        // The raw read result is put in the description. A result
                                        // that was null shows as an empty pair of quotes, because
                                        // it became "" above.
                                        _state.Reply.responsecode = "2";
                                        _state.Reply.description = "Exit type = '" + result + "'";
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                }
                                else
                                {
                                    // All three tracks are read on success. First() throws if the
                                    // terminal leaves out any of these parameters.
                                    _state.Track1 = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_TRACK1_DATA_EX).Value;
                                    // Track 1, 2 and 3 are stored as received, and any of them may
                                    // be null or empty. The keyed-entry branch below reads them
                                    // only after checking for null or white space.
                                    _state.Track2 = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_TRACK2_DATA_EX).Value;
                                    _state.Track3 = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_TRACK3_DATA_EX).Value;


                                    // A swipe goes to the service code check, which decides
                                    // whether a chip card must be inserted instead. The PAN
                                    // request follows from the ServiceCode case when no insert is
                                    // needed.
                                    if (_state.CardSource == CardSource.MAG_STRIPE_CARD_READER)
                                    {
                                        // With a BIN lookup callback, the health card check is
                                        // scheduled first. The request queued below still goes
                                        // out, so both run.
                                        if (_ctx.IIASBINLookupCallback != null)
                                        {
                                            _state.NextStep = new StateMachine.Data{NextStep= "IsHealthCardRequest"};
                                        }

                                        // Only a list of exactly one entry that is GIFT skips the
                                        // service code. Any other list, including a null one or
                                        // one with several types, goes through the ServiceCode
                                        // request.
                                        List<PaymentType> types = _state.PaymentTypesAllowed;

                                        // A sale limited to gift only sets the payment type right
                                        // away and skips the service code check.
                                        if (types != null && types.Count == 1 && types[0] == PaymentType.GIFT)
                                        {
                                            _state.PaymentType = _state.PaymentTypesAllowed[0];

                                            // The type is forced on the terminal by card. The
                                            // SetPaymentType case above handles its reply, shows
                                            // the type and moves to options, because a swipe is
                                            // not EMV.
                                            cmd = new SetPaymentType(ForcePaymentType.BY_CARD, _state.PaymentType);
                                        }
                                        else
                                            cmd = new ServiceCode(VariableId.PV_TRACK2_SERVICE_CODE);

                                        _cmdMgr.EnqueueRequest(cmd);
                                    }
                                    else
                                    {
                                        // A read that is not a swipe succeeded, so an earlier bad
                                        // read no longer applies.
                                        _state.EMVBadRead = false;

                                        // Contactless reads also start with the service code. The
                                        // ServiceCode case sends a contactless source on to the
                                        // magstripe AID request instead of the PAN request.
                                        if (_state.CardSource == CardSource.CLESS_INTERFACE)
                                        {
                                            cmd = new ServiceCode(VariableId.PV_TRACK2_SERVICE_CODE);
                                            _cmdMgr.EnqueueRequest(cmd);
                                        }
                                        else if (_state.CardSource == CardSource.MANUAL)
                                        {
                                            if (_ctx.IIASBINLookupCallback != null)
                                            {
                                                _state.NextStep = new StateMachine.Data { NextStep = "IsHealthCardRequest" };
                                            }

                                            string[] split = null;

                                            // Keyed entry puts the data into track format. Expiry
                                            // is the first 4 characters after the separator. CVV
                                            // is taken from index 10 of that field after dropping
                                            // its last 3 characters. For a 16-character field, the
                                            // CVV is characters 10 to 12. A field shorter than
                                            // these offsets throws.
                                            if (!string.IsNullOrWhiteSpace(_state.Track2))
                                            {
                                                // Splitting on '=' needs at least one separator in
                                                // the track. Without one, split[1] throws into the
                                                // outer catch and the keyed sale stops there.
                                                split = _state.Track2.Split('=');
                                                _state.ExpirationDate = split[1].Substring(0, 4);
                                                _state.CVV = split[1].Substring(0, (split[1]).Length - 3).Substring(10);
                                            }
                                            else if (!string.IsNullOrWhiteSpace(_state.Track1))
                                            {
                                                // Track 1 uses '^' as its separator, and the expiry
                                                // is taken from the third part, index 2. A track
                                                // with fewer than two separators throws.
                                                split = _state.Track1.Split('^');
                                                _state.ExpirationDate = split[2].Substring(0, 4);
                                                _state.CVV = split[2].Substring(0, (split[2]).Length - 3).Substring(10);
                                            }

                                            // Keyed entry also asks for the PAN, so keyed sales
                                            // reach the same MSRPrimaryAccountNumber case. There,
                                            // DoKeyedEntry chooses credit when several payment
                                            // types are allowed.
                                            cmd = new MSRPrimaryAccountNumber(VariableId.PV_CARD_STRIPE_INFO_PAN);
                                            _cmdMgr.EnqueueRequest(cmd);
                                        }
                                        else if (_state.CardSource == CardSource.ICC_CONTACT_SLOT)
                                        {
                                            // For quick chip, a deferred amount is set unless one
                                            // is already pending. The real base amount is kept in
                                            // _state.Amount, and the kernel is given a fixed 1.00.
                                            if (_state.DoQuickChip)
                                            {
                                                if (! _state.DoDeferredAmount)
                                                {
                                                    // The request captures the current total, tip and
                                                    // surcharge as two-decimal strings, for example
                                                    // 55.00, 5.00 and 0.00, together with the tip and
                                                    // surcharge flags, and passes them to
                                                    // SetDeferredAmount.
                                                    var da = new DeviceDeferredAmountRequest
                                                    {
                                                        amount = _state.TotalAmount.ToString("F2"),
                                                        gratuity = _state.Tip.ToString("F2"),
                                                        surcharge = _state.Surcharge.ToString("F2"),
                                                        doTip = _state.DoTip,
                                                        doSurcharge = _state.DoSurcharge
                                                    };

                                                    SetDeferredAmount(da);
                                                }
                                            
                                                // Base amount equals the total minus tip and
                                                // surcharge. For example, 55.00 total, 5.00 tip and
                                                // 0.00 surcharge give 50.00.
                                                _state.Amount = _state.TotalAmount - _state.Tip - _state.Surcharge;
                                                _cmdMgr.EnqueueRequest(new Amount(1.00M, 0.00M));

                                                // The only difference between quick chip and a full
                                                // EMV start is the second argument, "HU" against
                                                // "H".
                                                cmd = new EMVTransactionInitiation("ABCDEFGHIJKLMNOPQRSU", "HU");
                                            }
                                            else
                                            {
                                                cmd = new EMVTransactionInitiation("ABCDEFGHIJKLMNOPQRSU", "H");
                                            }

                                            // The initiation command's own response is ignored by
                                            // the EMVTransactionInitiation case. The chip flow
                                            // continues through the EMVStatus responses that
                                            // follow.
                                            _cmdMgr.EnqueueRequest(cmd);
                                        }
                                        else if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                        {
                                            // This reader source only reports status here. Its
                                            // data comes later through the EMV branches.
                                            SendStatus("");
                                        }
                                        else
                                        {
                                            //End transaction
                                            cmd = new LogMessage("Unknown card source: '" + _state.CardSource + "'", false);
                                            // The unknown source is written to the terminal log
                                            // and to the reply description, with the enum value
                                            // shown in quotes in both.
                                            _cmdMgr.EnqueueRequest(cmd);

                                            _state.Reply.response = "Error";
                                            _state.Reply.responsecode = "2";
                                            _state.Reply.description = "Unknown card source: '" + _state.CardSource + "'";

                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }
                                    }
                                }
                            }
                            break;
                        case "FormEntryRequest":
                            {
                                // The current step, not the form name, decides how the key is
                                // read. A response that arrives while CurrentStep is none of the
                                // listed steps only passes the exit checks and sets nothing else.
                                string exitType = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_FORM_ENTRY_EXIT_TYPE).Value;

                                // Any exit type other than "0" ends the transaction with an error.
                                // The return leaves the lock immediately.
                                if (!exitType.Equals("0"))
                                {
                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = "Exit type = '" + exitType + "'";
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    return;
                                }

                                // The first character of the exit value is the key pressed. Index
                                // 0 throws on an empty value.
                                char exitChar = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_FORM_ENTRY_EXIT_CHAR).Value[0];
                                // ESC during EMV is sent to a kernel switch, not treated as a
                                // cancel.
                                if (exitChar == '\x1B')
                                {
                                        if (_state.IsEMV)
                                        {
                                            // EMVKernelSwitch is a separate state machine step. No
                                            // reply is written here, so an ESC during EMV does not
                                            // mark the sale as cancelled.
                                            _state.NextStep = new StateMachine.Data { NextStep = "EMVKernelSwitch" };
                                        }
                                        else
                                        {
                                            // cancel
                                            _state.UserCancelled = true;
                                            _state.Reply.response = "Fail";
                                            _state.Reply.responsecode = "1";
                                            _state.Reply.description = "User cancelled";
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }
                                        // The break leaves the switch, so a pressed ESC never
                                        // reaches the step checks below, whatever the current
                                        // step.
                                        break;
                                }

                                if (_state.CurrentStep.Equals("MSRPaymentType"))
                                {
                                    // The pressed key's character code is cast to PaymentType, so
                                    // the form's key codes must match the enum values.
                                    _state.PaymentType = (PaymentType)Enum.ToObject(typeof(PaymentType), (ushort)exitChar);

                                    // This is the same prompt and 1.5-second pause as in the
                                    // SetPaymentType case, here for a type picked on the MSR
                                    // payment type form. The lock stays held during the pause.
                                    cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", _state.PaymentType.ToString());
                                    _cmdMgr.EnqueueRequest(cmd);

                                    Thread.Sleep(1500);

                                    // Debit and both EBT types need a PIN before the options step.
                                    // Every other type goes straight to options.
                                    if (_state.PaymentType == PaymentType.DEBIT)
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "MSRPINEntry" };
                                    }
                                    else if (_state.PaymentType == PaymentType.EBT_CASH || _state.PaymentType == PaymentType.EBT_FOOD)
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "MSRPINEntry" };
                                    }
                                    else
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };                                        
                                    }
                                }
                                else if (_state.CurrentStep.Equals("CommonTip") || _state.CurrentStep.Equals("CommonTipIPP"))
                                {
                                    // 'N' skips the tip, 'Y' opens the amount screen, 'O' asks for
                                    // another amount. Any other key is a preset button whose value
                                    // is TipKeyValues[key - '1'].
                                    if (exitChar == 'N')
                                    {
                                        // TipDone is set without changing Tip or TotalAmount, so
                                        // skipping the tip leaves the amount exactly as it was.
                                        _state.TipDone = true;
                                        _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                    }
                                    else if (exitChar == 'Y')
                                    {
                                        // An additional tip goes straight to free entry. A base
                                        // tip moves to the IPP preset screen.
                                        if (_state.TipIsAdditional)
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "CommonTipOther" };
                                        }
                                        else
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "CommonTipIPP" };
                                        }
                                    }
                                    else if (exitChar == 'O')
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonTipOther" };
                                    }
                                    else
                                    {
                                        decimal decimalAmount = 0.0m;
                                        // Key '1' maps to index 0. In percent mode the preset is a
                                        // percentage of the base amount: key '2' with a value of
                                        // 15 on a 40.00 base gives 6.00. A key beyond the list
                                        // throws.
                                        if (_state.TipIsPercent)
                                        {
                                            decimalAmount = _state.Amount * _state.TipKeyValues[exitChar - '1'] / 100.00m;
                                        }
                                        else
                                        {
                                            // In fixed mode the preset value is used as the tip
                                            // itself. A preset of 5.00 on key '1' gives a 5.00
                                            // tip, whatever the base amount.
                                            decimalAmount = _state.TipKeyValues[exitChar - '1'];
                                        }

                                        if (_state.TipIsAdditional)
                                        {
                                            _state.AdditionalTip = decimalAmount;
                                        }
                                        else
                                        {
                                            _state.Tip = decimalAmount;
                                        }

                                        // With a 40.00 total and a 6.00 preset, the total becomes
                                        // 46.00 until the customer confirms or rejects it on the
                                        // confirm step.
                                        _state.TotalAmount += decimalAmount;
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonTipConfirm" };

                                        // The line items are refreshed for every preset tip,
                                        // unlike the preset cashback path, which skips the refresh
                                        // for quick chip EMV.
                                        ShowLineItems();
                                    }
                                }
                                else if (_state.CurrentStep.Equals("CommonTipAdditional"))
                                {
                                    // The additional tip prompt has only two outcomes. 'N'
                                    // finishes tipping, and any other key goes to free amount
                                    // entry.
                                    if (exitChar == 'N')
                                    {
                                        _state.TipDone = true;
                                        _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                    }
                                    else
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonTipOther" };
                                    }
                                }
                                else if (_state.CurrentStep.Equals("CommonTipConfirm"))
                                {
                                    // Once confirmed, the new total is sent to the terminal so it
                                    // shows the amount including the tip.
                                    if (exitChar == 'Y')
                                    {
                                        _state.TipDone = true;

                                        // The second value of Amount is 0.00 here, so the whole
                                        // TotalAmount, including the confirmed tip, is sent as the
                                        // first value.
                                        _cmdMgr.EnqueueRequest(new Amount(_state.TotalAmount, 0.00M));

                                        _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                    }
                                    else
                                    {
                                        // Rejecting takes back only the tip that was just added
                                        // and returns to the matching prompt. This keeps
                                        // TotalAmount equal to the base plus confirmed extras.
                                        if (_state.TipIsAdditional)
                                        {
                                            // With a 46.00 total and a 6.00 additional tip,
                                            // rejecting gives 40.00, clears the additional tip and
                                            // returns to the additional tip prompt.
                                            _state.TotalAmount -= _state.AdditionalTip;
                                            _state.AdditionalTip = 0.00m;
                                            _state.NextStep = new StateMachine.Data { NextStep = "CommonTipAdditional" };
                                        }
                                        else
                                        {
                                            _state.TotalAmount -= _state.Tip;
                                            _state.Tip = 0.00m;
                                            _state.NextStep = new StateMachine.Data { NextStep = "CommonTip" };
                                        }

                                        ShowLineItems();
                                    }
                                }
                                else if (_state.CurrentStep.Equals("CommonCashback") || _state.CurrentStep.Equals("CommonCashbackIPP"))
                                {
                                    if (exitChar == 'N')
                                    {
                                        _state.CashbackDone = true;
                                        _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                    }
                                    else if (exitChar == 'Y')
                                    {
                                        // 'Y' on cashback always goes to the preset screen. Unlike
                                        // the tip, there is no additional cashback path.
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonCashbackIPP" };
                                    }
                                    else if (exitChar == 'O')
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonCashbackOther" };
                                    }
                                    else
                                    {
                                        // Preset cashback key mapping is the same as for the tip:
                                        // key '1' is index 0.
                                        _state.Cashback = _state.CashbackKeyValues[exitChar - '1'];

                                        // With a 40.00 total and a 20.00 preset, the total becomes
                                        // 60.00. The EMV "I" status step would then send 40.00 as
                                        // the purchase and 20.00 as cashback.
                                        _state.TotalAmount += _state.Cashback;
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonCashbackConfirm" };

                                        // The line item refresh is skipped only for quick chip
                                        // EMV.
                                        if (! _state.IsEMV || ! _state.DoQuickChip)
                                            ShowLineItems();
                                    }
                                }
                                else if (_state.CurrentStep.Equals("CommonCashbackConfirm"))
                                {
                                    if (exitChar == 'Y')
                                    {
                                        _state.CashbackDone = true;
                                        _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                    }
                                    else
                                    {
                                        // A rejected cashback is taken back off the total before
                                        // the prompt is shown again.
                                        _state.TotalAmount -= _state.Cashback;
                                        _state.Cashback = 0.00m;
                                        _state.NextStep = new StateMachine.Data { NextStep = "CommonCashback" };

                                        ShowLineItems();
                                    }
                                }
                                else if (_state.CurrentStep.Equals("CommonSurchargeConfirm"))
                                {
                                    if (exitChar == 'Y')
                                    {
                                        // Accepting leaves the surcharge in TotalAmount, where
                                        // GetSurchargeSvcResult added it. Any other key ends the
                                        // sale as a user cancel.
                                        _state.SurchargeDone = true;
                                        _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                    }
                                    else
                                    {
                                        _state.UserCancelled = true;
                                        _state.Reply.response = "Fail";
                                        _state.Reply.responsecode = "1";
                                        _state.Reply.description = "User cancelled";
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                }
                                else if (_state.CurrentStep.Equals("DeferredAmountConfirmAmount"))
                                {
                                        // Accepting the deferred amount tells the kernel that the
                                        // surcharge was taken and lets it carry on. This branch
                                        // does not set NextStep.
                                        if (exitChar == 'Y')
                                        {
                                            // The same two requests, device state PROCESSING and
                                            // then SURCHARGE_ACCEPTED, follow a no-surcharge
                                            // result in GetSurchargeSvcResult for full EMV, so
                                            // both paths resume the kernel in the same way.
                                            _cmdMgr.EnqueueRequest(new DeviceState(StateManagement.PROCESSING));
                                            _cmdMgr.EnqueueRequest(new EMVSetTagData(EMVCommandType.SURCHARGE_ACCEPTED));
                                        }
                                        else
                                        {
                                            _state.UserCancelled = true;
                                            _state.Reply.response = "Fail";
                                            _state.Reply.responsecode = "1";
                                            _state.Reply.description = "User cancelled";

                                            // The cancel reply is kept so the later CardStatus
                                            // handling does not replace "User cancelled". Sending
                                            // Offline ends the quick chip session.
                                            _state.PreserveReply = true;
                                            _cmdMgr.EnqueueRequest(new Offline(CommandDirection.SENT_FROM_HOST));   // Cancel Quick Chip
                                        }
                                }
                                else if (_state.CurrentStep.Equals("QCConfirmAmount"))
                                {
                                        if (exitChar == 'Y')
                                        {
                                            // After confirmation, the prompt is updated before the
                                            // EMV authorization step.
                                            _cmdMgr.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "309"));
                                            _state.NextStep = new StateMachine.Data { NextStep = "EMVAuthorizationRequest" };
                                        }
                                        else
                                        {
                                            _state.UserCancelled = true;
                                            _state.Reply.response = "Fail";
                                            _state.Reply.responsecode = "1";
                                            _state.Reply.description = "User cancelled";
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }
                                }
                                else if (_state.CurrentStep.Equals("MSRConfirmAmount"))
                                {
                                        if (exitChar == 'Y')
                                        {
                                            // 'Y' moves to the magstripe authorization step. Any
                                            // other key ends as a user cancel, in the same way as
                                            // the quick chip confirm above.
                                            _state.NextStep = new StateMachine.Data { NextStep = "MSRAuthorizationRequest" };
                                        }
                                        else
                                        {
                                            _state.UserCancelled = true;
                                            _state.Reply.response = "Fail";
                                            _state.Reply.responsecode = "1";
                                            _state.Reply.description = "User cancelled";
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }
                                }
                            }
                            break;
                        case "PINEntry":
                            {
                                var piStatus = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_PI_STATUS).Value;
                                // PI status "0" is success and "1" is a user cancel. Anything else
                                // ends with the raw status in the description.
                                if (!piStatus.Equals("0"))
                                {
                                    if (piStatus.Equals("1"))
                                    {
                                        _state.UserCancelled = true;
                                        _state.Reply.response = "Fail";
                                        _state.Reply.responsecode = "1";
                                        _state.Reply.description = "User cancelled";
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        // The break skips the error pair below, so a PIN cancel is
                                        // reported as "Fail" with responsecode "1" rather than as
                                        // an error.
                                        break;
                                    }

                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = "Status = '" + piStatus + "'";
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    break;
                                }

                                // The last 20 characters of the encrypted value are the KSN, and
                                // the rest is the PIN block. A 36-character value gives a
                                // 16-character block. Fewer than 20 characters throws.
                                var encryptedDataString = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_EPP_ENCRYPTED_PIN).Value;
                                _state.PINBlock = encryptedDataString.Substring(0, encryptedDataString.Length - 20);
                                _state.PINKSN = encryptedDataString.Substring(encryptedDataString.Length - 20);
                                // A successful PIN always moves to OptionsProcess, the same step
                                // that a type without a PIN reaches directly.
                                _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                            }
                            break;
                        // The initiation command's own answer needs no handling. The kernel's
                        // EMVStatus responses carry the chip flow from here.
                        case "EMVTransactionInitiation":
                            {
                                // NOOP
                            }
                            break;            
                        // The command itself is stored after a cast to EMVStatus, so a response
                        // with this name but of another type throws InvalidCastException into the
                        // outer catch.
                        case "EMVStatus":
                            {
                                // The status is kept so that later branches (hard reset,
                                // authorization result) can check the current kernel step.
                                _state.EMVStatus = (EMVStatus)cmd;

                                // Steps B, C and D only send a status text. NextStep is left alone
                                // while the kernel carries on with selection.
                                if (_state.EMVStatus.CurrentStep.Equals("B"))
                                {
                                    SendStatus("Language Selection");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("C"))
                                {
                                    SendStatus("Application Selection");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("D"))
                                {
                                    SendStatus("Application Confirmation");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("H"))
                                {
                                    // Step "H" leaves the terminal idle while the options step
                                    // collects tip, cashback or surcharge.
                                    _cmdMgr.EnqueueRequest(new DeviceState(StateManagement.IDLE));
                                    _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("I"))
                                {
                                    // For full EMV, the amount confirmation status is sent before
                                    // the amounts are queued. Quick chip sends no status at this
                                    // step.
                                    if (!_state.DoQuickChip)
                                        SendStatus("Amount Confirmation");
                                    
                                    // Quick chip sends fixed amounts at this step, 1.00 with no
                                    // cashback or 0.50 plus 0.50 cashback. Full EMV sends the real
                                    // purchase part, TotalAmount minus Cashback, and the cashback
                                    // separately. For example, 60.00 with 20.00 cashback sends
                                    // 40.00 and 20.00.
                                    if (_state.DoQuickChip)
                                    {
                                        _cmdMgr.EnqueueRequest(new SetPaymentType(ForcePaymentType.BY_CARD,
                                                                                       _state.PaymentType));
                                        if (_state.Cashback == 0.00M)
                                        {
                                            _cmdMgr.EnqueueRequest(new Amount(1.00M, 0.00M));
                                        }
                                        else
                                        {
                                            decimal quickChipAmount = 0.5M;

                                            // Both amounts are 0.50, so the kernel sees a 1.00
                                            // total with cashback present, matching the fixed 1.00
                                            // used when there is no cashback.
                                            _cmdMgr.EnqueueRequest(new Amount(quickChipAmount, quickChipAmount));
                                        }
                                    }
                                    else
                                    {
                                        _cmdMgr.EnqueueRequest(new SetPaymentType(ForcePaymentType.BY_CARD,
                                                                                       _state.PaymentType));
                                        _cmdMgr.EnqueueRequest(new Amount(
                                            _state.TotalAmount - _state.Cashback, _state.Cashback));
                                    }
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("N"))
                                {
                                    // Steps N and O both show the same PIN Entry status. The
                                    // lower-case step c below shows "PIN entry" as well.
                                    SendStatus("PIN Entry");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("O"))
                                {
                                    SendStatus("PIN Entry");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("R"))
                                {
                                    //We are processing an EMV transaction
                                    if (_state.DoQuickChip)
                                    {
                                        //quick chip
                                        Thread.Sleep(150);
                                        // Quick chip answers the kernel at once, without host
                                        // data, with tag 1004 holding the single ASCII character
                                        // '0'. The same tag is added by the EMV host result when
                                        // the host times out.
                                        _state.EMVResponseSent = true;
                                        _state.EMVReplyTags = new List<EMVTag>();
                                        var tagData = new byte[1];
                                        tagData[0] = (byte)'0';
                                        _state.EMVReplyTags.Add(new EMVTag(0x1004, tagData));
                                        _cmdMgr.EnqueueRequest(new EMVAuthorizationResponse(_state.EMVReplyTags));
                                    }
                                    else
                                    {
                                        // Full EMV answers here only if the host result has
                                        // already arrived and has not been sent. Otherwise
                                        // EMVAuthorizationSvcResult sends it. A host timeout waits
                                        // 500 ms instead of 150 ms.
                                        if (_state.HasPosted && !_state.EMVResponseSent)
                                        {
                                            // This runs only when the host result was processed
                                            // before the kernel reached "R". In that case
                                            // EMVAuthorizationSvcResult found the step was not yet
                                            // "R" and left the finished reply tags for this branch
                                            // to send.
                                            _state.EMVResponseSent = true;
                                            if (_state.DispositionHost == Disposition.TIMEDOUT)
                                            {
                                                Thread.Sleep(500);
                                            }
                                            else
                                            {
                                                Thread.Sleep(150);
                                            }
                                            _cmdMgr.EnqueueRequest(new EMVAuthorizationResponse(_state.EMVReplyTags));
                                        }
                                    }
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("U"))
                                {
                                    // Step "U" matters only for quick chip.
                                    if (!_state.DoQuickChip)
                                        return;

                                    // A card decline ("D") before any authorization request is
                                    // accepted without asking for card removal. In every other
                                    // case the removal flag is set so that CardStatus "R" moves to
                                    // the deferred amount wait.
                                    if (_state.VendorTag1003.Value.Equals("D") &&
                                        _state.EMVAuthorizationRequest == null)
                                    {
                                        // DEFERRED_ACCEPT is sent in both branches. They differ
                                        // only in the "Remove Card" status and in the removal flag
                                        // that CardStatus checks first.
                                        _cmdMgr.EnqueueRequest(new EMVSetTagData(EMVCommandType.DEFERRED_ACCEPT));
                                    }
                                    else
                                    {
                                        SendStatus("Remove Card");
                                        _state.EMVQuickChipCardRemoval = true;
                                        _cmdMgr.EnqueueRequest(new EMVSetTagData(EMVCommandType.DEFERRED_ACCEPT));
                                    }
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("a"))
                                {
                                    SendStatus("Card tapped");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("b"))
                                {
                                    SendStatus("Card collision\r\nPlease tap one card only!");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("c"))
                                {
                                    SendStatus("PIN entry");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("e"))
                                {
                                    SendStatus("Card re-tap required");
                                }
                                else if (_state.EMVStatus.CurrentStep.Equals("g"))
                                {
                                    // Remembered so the next contactless read failure goes
                                    // straight to swipe.
                                    SendStatus("Use CHIP/MSR interface");
                                    _state.CLESSSwitchInterface = true;
                                }
                            }
                            break;        
                        case "EMVTrack2EquivalentData":
                            {
                                // The payment type starts as CREDIT and is changed to debit only
                                // by the AID checks below.
                                _state.EMVTrack2EquivalentData = ((CommandEMV) cmd).EMVTagList;

                                // decode tags

                                _state.PaymentType = PaymentType.CREDIT;

                                // Tag 4F is used first, then 84. If neither is present, emvTag
                                // stays null and the Value reads below throw.
                                var emvTag = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("4F"));
                                if (emvTag == null)
                                {
                                    emvTag = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("84"));
                                }

                                // Only the USB contactless reader source looks up the brand here.
                                // Other sources can get Brand from the EMVTerminalCapabilities
                                // case, which uses the same 10-character key.
                                if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                {
                                    var t = "";
                                    // The brand lookup uses the first 10 characters of the AID. An
                                    // unknown AID leaves Brand null through TryGetValue.
                                    _ridBrand.TryGetValue(emvTag.Value.Substring(0, 10), out t);
                                    _state.Brand = t;
                                }

                                // Tag 9F07 builds the AUC, whose cashback flags decide debit for
                                // dual AIDs below. Without it, the application name checks decide
                                // instead.
                                var authorizationData = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("9F07"));
                                if (authorizationData != null)
                                    _state.AUC = new AUC(authorizationData.Value);

                                // A debit-only AID makes the type debit outright. A dual AID is
                                // made debit only when the usage control allows cashback for the
                                // currency, found from 5F28 or 5F55. If those cannot be read, an
                                // application name containing "DEBIT" decides.
                                if (_state.PaymentTypesAllowed.Contains(PaymentType.DEBIT))
                                {
                                    // _debitAID and _dualAID hold AID prefixes. Find returns the
                                    // first prefix that the card's AID starts with, or null when
                                    // none match.
                                    var aid = _debitAID.Find(x => emvTag.Value.StartsWith(x));
                                    if (aid == null)
                                    {
                                        aid = _dualAID.Find(x => emvTag.Value.StartsWith(x));
                                        if (aid != null)
                                        {
                                            EMVTag currencyCodeTag = null;
                                            if (authorizationData != null)
                                            {
                                                currencyCodeTag = _state.EMVTrack2EquivalentData.FirstOrDefault(
                                                       x => x.TagId.Equals("5F28"));
                                                if (currencyCodeTag == null)
                                                {
                                                    currencyCodeTag = _state.EMVTrack2EquivalentData.FirstOrDefault(
                                                        x => x.TagId.Equals("5F55"));
                                                }

                                                if (currencyCodeTag != null)
                                                {
                                                    // When 5F28 or 5F55 equals "0840", domestic cashback
                                                    // in the usage control makes the type debit, and any
                                                    // other value needs international cashback. The "US"
                                                    // comparisons apply the same rule to a two-letter
                                                    // value.
                                                    if ((currencyCodeTag.Value.Equals("0840") && _state.AUC.IsDomesticCashback) ||
                                                        (!currencyCodeTag.Value.Equals("0840") && _state.AUC.IsInternationalCashback) ||
                                                        (currencyCodeTag.Value.Equals("US") && _state.AUC.IsDomesticCashback) ||
                                                        (!currencyCodeTag.Value.Equals("US") && _state.AUC.IsInternationalCashback))
                                                    {
                                                        _state.PaymentType = PaymentType.DEBIT;
                                                    }
                                                }
                                            }

                                            // The name checks run when 9F07 or both currency tags
                                            // are absent. Tag 9F12 is checked first, then tag 50,
                                            // and "debit" in any case counts because the value is
                                            // uppercased.
                                            if (authorizationData == null || currencyCodeTag == null)
                                            {
                                                var applicationPreferredName = false;
                                                var tag = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("9F12"));
                                                if (tag != null)
                                                {
                                                    applicationPreferredName = tag.Value.ToUpper().Contains("DEBIT");
                                                }

                                                if (!applicationPreferredName)
                                                {
                                                    tag = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("50"));
                                                    if (tag != null)
                                                    {
                                                        applicationPreferredName = tag.Value.ToUpper().Contains("DEBIT");
                                                    }
                                                }

                                                if (applicationPreferredName)
                                                {
                                                    _state.PaymentType = PaymentType.DEBIT;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _state.PaymentType = PaymentType.DEBIT;
                                    }
                                }

                                // 5A must be present, because FirstOrDefault returning null throws
                                // on .Value.
                                _state.Pan = _state.EMVTrack2EquivalentData.FirstOrDefault(x => x.TagId.Equals("5A")).Value;

                                // The health card check is scheduled for every card source when a
                                // BIN lookup callback exists, as it is in the magstripe and keyed
                                // branches of CardReadRequest.
                                if (_ctx.IIASBINLookupCallback != null)
                                {
                                    _state.NextStep = new StateMachine.Data{NextStep= "IsHealthCardRequest"};
                                }
                            }
                            break;
                        case "EMVAuthorizationRequest":
                            {
                                // The kernel's tag list is stored as received and may be changed
                                // in place below for VISA on the USB contactless reader source.
                                _state.EMVAuthorizationRequest = ((CommandEMV)cmd).EMVTagList;

                                // For a VISA read from this reader source, tag 95 is replaced with
                                // five zero bytes before it is kept. A missing 95 gives index -1
                                // and throws.
                                if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER &&
                                     !string.IsNullOrEmpty(_state.Brand) && _state.Brand.Equals("VISA"))
                                {
                                    var tag = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("95"));
                                    var index = _state.EMVAuthorizationRequest.IndexOf(tag);
                                    _state.EMVAuthorizationRequest[index] = new EMVTag(0x95, new byte[5]);
                                }

                                _state.AuthorizationRequestNonEMVCompliantTags = EMVTag.NonEMVCompliantTagsAsString(((CommandEMV)cmd).EMVTagList);

                                // The CVM comes from 9F34 when present, otherwise from 9F6C
                                // (second argument true). Pindebit is "yes" only for debit with
                                // PIN, or with CDCVM under 9F6C.
                                var emvTag = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("9F34"));
                                if (emvTag != null)
                                {
                                    _state.CVM = new CVM(emvTag.Value, false);
                                    _state.Reply.pindebit = (_state.PaymentType == PaymentType.DEBIT &&
                                                            _state.CVM.IsPIN) ? "yes" : "no";
                                }
                                else
                                {
                                    emvTag = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("9F6C"));
                                    if (emvTag != null)
                                    {
                                        _state.CVM = new CVM(emvTag.Value, true);
                                        _state.Reply.pindebit =
                                            ((_state.PaymentType == PaymentType.DEBIT &&
                                             _state.CVM.IsPIN) ||
                                             (_state.PaymentType == PaymentType.DEBIT &&
                                             _state.CVM.IsCDCVM)) ? "yes" : "no";
                                    }
                                    else
                                    {
                                        // With neither 9F34 nor 9F6C, the CVM keeps whatever value
                                        // it had, and pindebit is "no" whatever the payment type.
                                        _state.Reply.pindebit = "no";
                                    }
                                }

                                // Brand comes from the terminal capabilities case or the track
                                // data case. A null or empty Brand skips all VISA checks here.
                                if (!string.IsNullOrEmpty(_state.Brand) && _state.Brand.Equals("VISA"))
                                {
                                    var tag = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("84"));
                                    if (tag == null)
                                    {
                                        tag = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("4F"));
                                    }

                                    // For this AID, when tag 99 is absent, ForceSignature is set
                                    // if the amount reaches the configured contactless CVM limit.
                                    // For example, a limit of 50.00 and an amount of 50.00 force a
                                    // signature. A missing key in ClessCVMRequiredLimit throws.
                                    if (tag.Value.StartsWith("A0000000980840"))
                                    {
                                        if (_state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("99")) == null)
                                        {
                                            var value = _cmdMgr.ClessCVMRequiredLimit["A0000000980840"];
                                            // The comparison uses _state.Amount, the base amount
                                            // without tip or surcharge, not TotalAmount. A 50.00
                                            // limit and a 49.99 amount leave ForceSignature
                                            // unchanged.
                                            if (value <= _state.Amount)
                                                _state.ForceSignature = true;
                                        }
                                    }
                                }

                                // Contact reads (quick chip or full EMV) and this reader source
                                // move straight to the authorization step. Other reads wait for
                                // the kernel.
                                if (_state.CardSource == CardSource.ICC_CONTACT_SLOT ||
                                    _state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                {
                                    _state.NextStep = new StateMachine.Data { NextStep = "EMVAuthorizationRequest" };
                                }
                            }
                            break;
                        // The kernel's confirmation response is stored. Its vendor tags, together
                        // with DispositionHost from the host result, pick completion, reversal,
                        // offline decline post, fallback or End.
                        case "EMVAuthorizationConfirmationResponse":
                            {
                                _state.EMVAuthorizationConfirmationResponse = ((CommandEMV)cmd).EMVTagList;

                                // Both vendor tags may be null if absent. Later .Value reads, here
                                // and in CardStatus, assume they are present.
                                _state.VendorTag1003 = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("1003"));
                                _state.VendorTag1010 = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("1010"));

                                var value = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("95"));
                                // TVR is replaced only when tag 95 is present. Otherwise an
                                // earlier TVR, if there was one, stays in place for the offline
                                // decline checks.
                                if (value != null)
                                    _state.TVR = new TVR(value.Value);

                                // What follows depends on the host result recorded when the
                                // authorization came back.
                                switch (_state.DispositionHost)
                                {
                                    // A timeout schedules a reversal with true as its step data.
                                    // The approved-but-declined-by-card paths below pass false
                                    // instead.
                                    case Disposition.TIMEDOUT:
                                        // A host timeout reverses the authorization (NextStepData
                                        // true), except on this reader source, which just ends.
                                        _state.NextStep = new StateMachine.Data{NextStep="EMVReverseAuthorizationRequest", NextStepData= new object[] { true }};

                                        if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }

                                        break;
                                    case Disposition.DECLINED_HARD:
                                    case Disposition.DECLINED_PIN:
                                    case Disposition.REFERRAL:
                                    case Disposition.COMM_ERROR:
                                        // The USB contactless reader source ends at once. With
                                        // GatewayID 0 the sale ends after a 3-second pause.
                                        // Otherwise completion tags are requested, with the pause
                                        // coming after the step is set.
                                        if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }
                                        else if (_state.GatewayID == 0)
                                        {
                                            // GatewayID is 0 when the host reply had an empty or
                                            // blank gateid, as set in the host result cases.
                                            Thread.Sleep(3000);
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                        }
                                        else
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "EMVCompletionTagsRequest" };
                                            Thread.Sleep(3000);
                                        }
                                        break;
                                    case Disposition.APPROVED:
                                    case Disposition.APPROVED_VOICE:
                                        if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                        {
                                            if (_state.SignatureStatus == SignatureStatus.DELAYED)
                                            {
                                                _state.NextStep = new StateMachine.Data { NextStep = "SignatureCapture" };
                                            }
                                            else
                                            {
                                                Thread.Sleep(3000);
                                                _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                            }
                                        }
                                        else if (_state.VendorTag1003.Value.Equals("D"))
                                        {
                                            // A card decline after host approval marks the card
                                            // DECLINED_HARD. The CardStatus removal branch then
                                            // reports this pair as approved online and declined
                                            // offline, and releases its waiter.
                                            _state.DispositionCard = Disposition.DECLINED_HARD;
                                            _state.NextStep = new StateMachine.Data{NextStep= "EMVReverseAuthorizationRequest", NextStepData= new object[] { false }};
                                        }
                                        else if (_state.VendorTag1003.Value.Equals("E"))
                                        {
                                            _state.DispositionCard = Disposition.DECLINED_HARD;
                                            _state.NextStep = new StateMachine.Data{NextStep="EMVReverseAuthorizationRequest", NextStepData = new object[] { false }};
                                        }
                                        else
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "EMVCompletionTagsRequest" };
                                            Thread.Sleep(3000);
                                        }
                                        break;
                                    // A PIN retry on this reader source clears the posting state
                                    // and reads the card again with the same total.
                                    case Disposition.DECLINED_UNKNOWN:
                                        if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                        {
                                            _state.EMVResponseSent = false;

                                            _state.DispositionHost = Disposition.UNKNOWN;
                                            _state.DispositionCard = Disposition.UNKNOWN;
                                            _state.IsPosting = false;
                                            _state.HasPosted = false;
                                            _state.CardSource = CardSource.NO_CARD_SOURCE;

                                            // The removal reset and the unchanged total are queued
                                            // before the read restarts, so the next tap is made
                                            // for the same amount. All posting flags were cleared
                                            // above, so the new result is handled as a first post.
                                            _cmdMgr.EnqueueRequest(new SoftReset(ResetType.REMOVE_CARD));
                                            _cmdMgr.EnqueueRequest(new Amount(_state.TotalAmount, 0.00M));
                                            _state.NextStep = new StateMachine.Data { NextStep = "CardReadRequest" };
                                        }
                                        // For sources other than the USB contactless reader,
                                        // DECLINED_UNKNOWN sets no next step here.
                                        break;
                                    case Disposition.UNKNOWN:
                                    {
                                        // With no host result, vendor tag 1003 decides. Only C, D,
                                        // E and F are handled, and any other value leaves the next
                                        // step unchanged.
                                        switch(_state.VendorTag1003.Value)
                                        {
                                            // For a cancel with the card present, tag 9A is
                                            // fetched from the card when the track data lacks it.
                                            // The EMVGetTagData case appends the returned tag to
                                            // EMVTrack2EquivalentData.
                                            case "C":
                                                // User cancelled with card present
                                                if (_state.EMVTrack2EquivalentData == null || !_state.EMVTrack2EquivalentData.Any(tagData => (tagData.TagId == "9A")))
                                                    _cmdMgr.EnqueueRequest(new EMVGetTagData(EMVCommandType.CARD_READ_OR_TRANSACTION_STATUS, "9A"));
                                                break;
                                            case "D":
                                                // A card decline is posted as an offline chip
                                                // decline unless quick chip already produced an
                                                // authorization request.
                                                if (!_state.DoQuickChip || _state.EMVAuthorizationRequest == null)
                                                {
                                                    // TVR is null when no confirmation response so far
                                                    // held tag 95, in which case no service message is
                                                    // shown.
                                                    if (_state.TVR != null)
                                                    {
                                                        if (_state.TVR.RequestedServiceNotAllowed)
                                                        {
                                                            _cmdMgr.EnqueueRequest(new FormEntryRequest("MSGTHICK.K3Z", "PROMPTLINE1", "Declined\nRequested service not available"));
                                                        }
                                                    }

                                                    _state.DispositionCard = Disposition.DECLINED_HARD;
                                                    // With host UNKNOWN and card DECLINED_HARD, a later
                                                    // CardStatus "R" only releases the "CardStatus"
                                                    // waiter, ahead of its own 1003 "D" check that would
                                                    // schedule End.
                                                    _state.NextStep = new StateMachine.Data {NextStep = "EMVOfflineChipDeclinedRequest"};
                                                }
                                                break;
                                            case "E":
                                            // These five codes end the sale only on this reader
                                            // source. For other sources, CardStatus removal
                                            // handling writes the reply.
                                            if (_state.VendorTag1010.Value.Equals("CNSUP") ||
                                                _state.VendorTag1010.Value.Equals("CRPRE") ||
                                                _state.VendorTag1010.Value.Equals("CAN") ||
                                                _state.VendorTag1010.Value.Equals("CABLK") ||
                                                _state.VendorTag1010.Value.Equals("APBLK"))
                                            {
                                                if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                                {
                                                    // cancel
                                                    _state.Reply.response = "Fail";
                                                    _state.Reply.responsecode = "1";
                                                    _state.Reply.description = "User cancelled";
                                                    _state.NextStep = new StateMachine.Data {NextStep = "End"};
                                                }
                                            }
                                            else if (_state.VendorTag1010.Value.Equals("CDIV"))
                                            {
                                                // The CDIV and T2CF errors set PreserveReply so that
                                                // the CardStatus handling keeps these descriptions.
                                                _state.PreserveReply = true;
                                                _state.Reply.response = "Error";
                                                _state.Reply.responsecode = "2";
                                                _state.Reply.description = "Error: CDIV - Card Data Invalid";
                                            }
                                            else if (_state.VendorTag1010.Value.Equals("T2CF"))
                                            {
                                                _state.PreserveReply = true;
                                                _state.Reply.response = "Error";
                                                _state.Reply.responsecode = "2";
                                                _state.Reply.description = "Error: T2CF - Track 2 Consistency Check Failed";
                                            }
                                            else
                                            {
                                                // A 1010 code that is not listed above ends the sale
                                                // at once with the raw code in quotes, whatever the
                                                // card source.
                                                _state.Reply.response = "Error";
                                                _state.Reply.responsecode = "2";
                                                _state.Reply.description = "Error: '" + _state.VendorTag1010.Value + "'";
                                                _state.NextStep = new StateMachine.Data {NextStep = "End"};
                                            }
                                                break;
                                            case "F":
                                                // fallback
                                                var emvTag = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("101A"));
                                                // A missing 101A, or a value starting with "FLBKER",
                                                // means fallback failed. UnableToFallback stops
                                                // CardStatus "F" from trying again.
                                                if (emvTag == null || emvTag.Value.StartsWith("FLBKER"))
                                                {
                                                    _state.UnableToFallback = true;
                                                    _state.Reply.response = "Error";
                                                    _state.Reply.responsecode = "2";
                                                    _state.Reply.description = (emvTag == null) ? "Error: Needed to fallback but was unable to do so." : "Error: Magstripe read error during fallback.";
                                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };                                                    
                                                }
                                                else
                                                {
                                                    // On a good fallback read no next step is set. The
                                                    // CardStatus "F" branch later switches the source to
                                                    // magnetic stripe and asks for the service code,
                                                    // which continues with these tracks.
                                                    emvTag = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("1017"));
                                                    // Fallback track data comes from 1017 to 1019. A
                                                    // missing tag gives an empty string, not null.
                                                    _state.Track1 = (emvTag == null) ? "" : emvTag.Value;
                                                    emvTag = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("1018"));
                                                    _state.Track2 = (emvTag == null) ? "" : emvTag.Value;
                                                    emvTag = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("1019"));
                                                    _state.Track3 = (emvTag == null) ? "" : emvTag.Value;
                                                }
                                                break;
                                        }
                                    }
                                        break;
                                }

                                // This runs for every disposition, so the reply always carries the
                                // current signature status.
                                _state.Reply.signaturestatus = _state.SignatureStatus.FromEnumToString();
                            }
                            break;
                        case "EMVTerminalCapabilities":
                            {
                                // Terminal capabilities are handled once per transaction. Repeats
                                // are ignored.
                                if (_state.EMVTermCapsReceived)
                                {
                                    break;
                                }

                                // The flag is set before the tag reads. If tag 84 or 1016 is
                                // absent and First() throws, a repeated capabilities response is
                                // still ignored.
                                _state.EMVTermCapsReceived = true;
                                // Tag 84 must be present, because First throws otherwise. The
                                // brand key is its first 10 characters, as in the track data
                                // branch.
                                var emvTag = ((CommandEMV) cmd).EMVTagList.First(x => x.TagId.Equals("84"));
                                var t = "";
                                _ridBrand.TryGetValue(emvTag.Value.Substring(0, 10), out t);
                                _state.Brand = t;

                                emvTag = ((CommandEMV)cmd).EMVTagList.First(x => x.TagId.Equals("1016"));

                                // After an attendant cancel, the terminal is not set back to idle
                                // and the options step is not scheduled.
                                if (! _state.AttendantCancelled)
                                {
                                    cmd = new DeviceState(StateManagement.IDLE);
                                    _cmdMgr.EnqueueRequest(cmd);

                                    _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                }
                            }
                            break;
                        // Answers to the tag-setting requests queued for surcharge acceptance,
                        // deferred accept and abort need no handling. The kernel's next status
                        // carries the flow.
                        case "EMVSetTagData":
                            {
                                // NOP
                            }
                            break;
                        case "EMVGetTagData":
                            {
                                // A response without the tag data parameter is ignored. If
                                // EMVTrack2EquivalentData is still null, the Add throws and the
                                // empty catch swallows that as well.
                                var emvTag = ((CommandEMV)cmd).ResponseParameterList.FirstOrDefault(param => param.ParameterId == RBA_SDK.PARAMETER_ID.PID_EMV_TAG_DATA);
                                if (emvTag == null)
                                    break;
                                try
                                {
                                    // The returned tag text is parsed and appended. Parse errors
                                    // are swallowed, so an unreadable tag is dropped without
                                    // ending the transaction.
                                    _state.EMVTrack2EquivalentData.Add(new EMVTag(emvTag.Value));
                                }
                                catch
                                {
                                }
                            }
                            break;
                        // Answers to the IDLE and PROCESSING device state requests queued in this
                        // method are ignored.
                        case "DeviceState":
                            {
                                // NOP
                            }
                            break;
                        case "AuthorizationRequest":
                            {
                                // NOP
                            }
                            break;
                        case "DeviceKeyData":
                            {
                                // NOP
                            }
                            break;
                        case "ServiceCode":
                            {
                                // The first character of the service code decides chip handling.
                                // '2' or '6' marks a chip card that was swiped.
                                _state.ServiceCode = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_VARIABLE_DATA).Value;

                                // card swiped
                                if (_state.CardSource == CardSource.MAG_STRIPE_CARD_READER)
                                {
                                    // On an IUP, a swiped chip card is only flagged as a bad read
                                    // and still continues to the PAN. Elsewhere, when chip is
                                    // allowed, the user is asked to insert the card.
                                    if (_cmdMgr.IsIUP)
                                    {
                                        // Both terminal branches read ServiceCode[0], so an empty
                                        // service code throws into the outer catch.
                                        if (_state.IsEMVAllowed && (_state.ServiceCode[0] == '2' || _state.ServiceCode[0] == '6'))
                                        {
                                            _state.EMVBadRead = true;
                                        }

                                        cmd = new MSRPrimaryAccountNumber(VariableId.PV_CARD_STRIPE_INFO_PAN);
                                    }
                                    else
                                    {
                                        if (_state.IsEMVAllowed && (_state.ServiceCode[0] == '2' || _state.ServiceCode[0] == '6'))
                                        {
                                            // The new read request shows a prompt to insert the
                                            // card and uses the configured devices. The next
                                            // CardReadRequest response therefore starts again,
                                            // normally with the chip.
                                            cmd = new CardReadRequest("EMV Card Swiped - Please Insert Card", "COD.K3Z", "", _state.CardReadRequestDevices);
                                        }
                                        else
                                        {
                                            cmd = new MSRPrimaryAccountNumber(VariableId.PV_CARD_STRIPE_INFO_PAN);
                                        }

                                    }

                                    _cmdMgr.EnqueueRequest(cmd);
                                }
                                else if (_state.CardSource == CardSource.CLESS_INTERFACE)
                                {
                                    // Contactless magstripe reads continue through AID, then
                                    // device type, then PAN, each branch queuing the next.
                                    cmd = new CLESSMagstripeAID(VariableId.PV_CLESS_CARD_STRIPE_INFO_AID);
                                    _cmdMgr.EnqueueRequest(cmd);
                                }
                            }
                            break;
                        case "CLESSMagstripeAID":
                            {
                                // The AID is kept for the signature decision in
                                // MSRAuthorizationSvcResult, which compares it with the prefixes
                                // in the contactless CVM limit table.
                                _state.CLESSMagstripeAID = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_VARIABLE_DATA).Value;

                                cmd = new CLESSMagstripeDeviceType(VariableId.PV_CLESS_CARD_STRIPE_INFO_DEVICE_TYPE);
                                _cmdMgr.EnqueueRequest(cmd);
                            }
                            break;
                        case "CLESSMagstripeDeviceType":
                            {
                                // The device type is stored, then the PAN request ends the
                                // contactless chain at the MSRPrimaryAccountNumber case.
                                _state.CLESSMagstripeDeviceType = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_VARIABLE_DATA).Value;

                                cmd = new MSRPrimaryAccountNumber(VariableId.PV_CARD_STRIPE_INFO_PAN);
                                _cmdMgr.EnqueueRequest(cmd);
                            }
                            break;
                        case "MSRPrimaryAccountNumber":
                            {
                                // The PAN is kept on _state. MSRAuthorizationSvcResult later takes
                                // first6 from it when it has at least 13 characters.
                                _state.Pan = cmd.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.PARAMETER_ID.PID_VARIABLE_DATA).Value;

                                // decode tags
                                if (!_cmdMgr.IsAttended)
                                {
                                    // The Amex check applies only on unattended terminals after a
                                    // bad chip read. A PAN starting with 34 or 37 then ends the
                                    // sale with a message instead of going on as a swipe.
                                    if (_state.EMVBadRead)
                                    {
                                        if (_state.Pan.StartsWith("34") || _state.Pan.StartsWith("37"))
                                        {
                                            _cmdMgr.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "Fallback not allowed with Amex. Cancelled"));
                                            Thread.Sleep(3000);

                                            _state.Reply.response = "Fail";
                                            _state.Reply.responsecode = "1";
                                            _state.Reply.description = "Fallback not allowed with Amex. Cancelled";
                                            _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                            break;
                                        }
                                    }
                                }

                                // A single allowed type is used directly. Keyed entry defaults to
                                // credit. Otherwise the customer is asked to choose.
                                if (_state.PaymentTypesAllowed.Count == 1)
                                {
                                    // Count is read directly, so PaymentTypesAllowed must not be
                                    // null here. The single type is forced on the terminal, and
                                    // the SetPaymentType case handles its reply.
                                    _state.PaymentType = _state.PaymentTypesAllowed[0];

                                    cmd = new SetPaymentType(ForcePaymentType.BY_CARD, _state.PaymentType);
                                    _cmdMgr.EnqueueRequest(cmd);
                                }
                                else
                                {
                                    if (_state.DoKeyedEntry)
                                    {
                                        _state.PaymentType = PaymentType.CREDIT;

                                        cmd = new SetPaymentType(ForcePaymentType.BY_CARD, _state.PaymentType);
                                        _cmdMgr.EnqueueRequest(cmd);
                                    }
                                    else
                                        _state.NextStep = new StateMachine.Data { NextStep = "MSRPaymentType" };
                                }
                            }
                            break;
                        case "MSRCashbackAmount":
                            {
                                // NOP
                            }
                            break;
                        // These names are accepted with no effect. MSR payment type choice is
                        // handled through FormEntryRequest while CurrentStep is MSRPaymentType.
                        case "MSRPaymentType":
                            {
                                // NOP
                            }
                            break;
                        case "SignatureData":
                            {
                                // The parameter at index 1 names the variable returned, and index
                                // 2 holds its data. The order is options, then response, then each
                                // block.
                                var param = cmd.ResponseParameterList[1].Value;
                                // Enum.Parse throws on a name that VariableId does not define, so
                                // an unexpected variable name ends in the outer catch.
                                switch ((VariableId)Enum.Parse(typeof(VariableId), param))
                                {
                                    case VariableId.PV_SIGNATURE_CAPTURE_OPTIONS:
                                        // The options value sets the initial capacity of the
                                        // signature buffer.
                                        _state.SignatureData = new StringBuilder(int.Parse(cmd.ResponseParameterList[2].Value));
                                        // int.Parse on the options value throws on text that is
                                        // not a number, and a negative value makes the
                                        // StringBuilder constructor throw.
                                        cmd = new SignatureData(VariableId.PV_SIGNATURE_CAPTURE_RESPONSE); 
                                        _cmdMgr.EnqueueRequest(cmd);
                                        break;
                                    case VariableId.PV_SIGNATURE_CAPTURE_RESPONSE:
                                        // The response gives the block count N. Blocks
                                        // SIGNATURE_BLOCK_1 to SIGNATURE_BLOCK_N are requested one
                                        // at a time.
                                        _state.SignatureNumberBlocks = int.Parse(cmd.ResponseParameterList[2].Value);
                                        // The block count starts at 1 to match the name
                                        // SIGNATURE_BLOCK_1. With a block count of 0, block 1 is
                                        // still requested once, and its answer then schedules the
                                        // upload.
                                        _state.SignatureBlockCount = 1;
                                        cmd = new SignatureData((VariableId)Enum.Parse(typeof(VariableId), "SIGNATURE_BLOCK_" + _state.SignatureBlockCount));
                                        _cmdMgr.EnqueueRequest(cmd);
                                        break;
                                    default:
                                        // Each block is appended in order. After block N, for
                                        // example the 3rd of 3, the count reaches N+1 and upload
                                        // is scheduled.
                                        _state.SignatureData.Append(cmd.ResponseParameterList[2].Value);
                                        if (++_state.SignatureBlockCount <= _state.SignatureNumberBlocks)
                                        {
                                            cmd = new SignatureData((VariableId)Enum.Parse(typeof(VariableId), "SIGNATURE_BLOCK_" + _state.SignatureBlockCount));
                                            _cmdMgr.EnqueueRequest(cmd);
                                        }
                                        else
                                        {
                                            _state.NextStep = new StateMachine.Data { NextStep = "SignatureUploadRequest" };
                                        }
                                        break;
                                }
                            }
                            break;
                        case "IsHealthCardSvcResult":
                            {
                                // we are synching
                                _state.IsHealthCardSvcResult = (IsHealthCardSvcResult)cmd;
                                // Releases the thread waiting on the BIN lookup, which then reads
                                // the stored result.
                                _synchIIASBINLookup.Set();
                            }
                            break;
                        case "GetSurchargeSvcResult":
                            {
                                // A service error ends the sale. Full EMV instead aborts the
                                // kernel and keeps this reply through PreserveReply.
                                if (((GetSurchargeSvcResult) cmd).Ex != null)
                                {
                                    // The exception's type name and message are captured before
                                    // cmd is replaced by the error prompt request.
                                    var exName = ((GetSurchargeSvcResult) cmd).Ex.GetType().Name;
                                    var myMsg = ((GetSurchargeSvcResult) cmd).Ex.Message;
                                    cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "An ERROR ocurred while getting the surcharge");
                                    _cmdMgr.EnqueueRequest(cmd);
                                    Thread.Sleep(3000);

                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = exName
                                                               + Environment.NewLine
                                                               + myMsg;


                                    if (_state.IsEMV && !_state.DoQuickChip)
                                    {
                                        _state.PreserveReply = true;
                                        cmd = new DeviceState(StateManagement.PROCESSING);
                                        _cmdMgr.EnqueueRequest(cmd);
                                        cmd  = new EMVSetTagData(EMVCommandType.ABORT_SDK_LIBRARY);
                                        _cmdMgr.EnqueueRequest(cmd);
                                    }
                                    else
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                    break;
                                }

                                // doApprehensionExit collects the two parse failures and the
                                // rejection code, so that one block after the switch handles their
                                // exit.
                                bool doApprehensionExit = false;
                                // Results arrive as "name|value" strings. Find takes the first
                                // parameter with the prefix, and a missing one throws on .Value.
                                var responsecode = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("responsecode|")).Value.Substring("responsecode|".Length);
                                // A responsecode other than "0", "1" or "2" matches no case. No
                                // exit is taken and no next step is set.
                                switch (responsecode)
                                {
                                    // Code "0" means a surcharge applies. "amount" must parse but
                                    // only "surcharge" is used: it is added to the total, and
                                    // confirmation follows. For example, 100.00 plus a 3.00
                                    // surcharge gives 103.00.
                                    case "0":
                                        {
                                            decimal decimalAmount = 0.0M;
                                            if (decimal.TryParse(cmd.ResponseParameterList.Find(x => x.Value.StartsWith("amount|")).Value.Substring("amount|".Length), out decimalAmount))
                                            {
                                                if (decimal.TryParse(cmd.ResponseParameterList.Find(x => x.Value.StartsWith("surcharge|")).Value.Substring("surcharge|".Length), out decimalAmount))
                                                {
                                                    _state.Surcharge = decimalAmount;
                                                    _state.TotalAmount = _state.TotalAmount + _state.Surcharge;
                                                    _state.SurchargeMessage = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("surcharge_message|")).Value.Substring("surcharge_message|".Length);
                                                    _state.NextStep = new StateMachine.Data { NextStep = "CommonSurchargeConfirm" };
                                                    // The line items are refreshed so that the terminal
                                                    // shows the surcharged total before the surcharge
                                                    // confirm prompt.
                                                    ShowLineItems();
                                                }
                                                else
                                                {
                                                    _state.Reply.response = "Error";
                                                    _state.Reply.responsecode = "2";
                                                    _state.Reply.description = "Returned 'surcharge' is NOT a valid decimal number.";
                                                    doApprehensionExit = true;
                                                }
                                            }
                                            else
                                            {
                                                _state.Reply.response = "Error";
                                                _state.Reply.responsecode = "2";
                                                _state.Reply.description = "Returned 'amount' is NOT a valid decimal number.";
                                                doApprehensionExit = true;
                                            }
                                        }
                                        break;
                                    // Code "1" means no surcharge. Full EMV tells the kernel to
                                    // continue, and other reads mark the surcharge done.
                                    case "1":
                                        {
                                            _state.SurchargeMessage = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("surcharge_message|")).Value.Substring("surcharge_message|".Length);
                                            if (_state.IsEMV && !_state.DoQuickChip)
                                            {
                                                cmd = new DeviceState(StateManagement.PROCESSING);
                                                _cmdMgr.EnqueueRequest(cmd);
                                                cmd = new EMVSetTagData(EMVCommandType.SURCHARGE_ACCEPTED);
                                                _cmdMgr.EnqueueRequest(cmd);
                                            }
                                            else
                                            {
                                                _state.SurchargeDone = true;
                                                _state.NextStep = new StateMachine.Data { NextStep = "OptionsProcess" };
                                            }
                                        }
                                        break;
                                    case "2":
                                        {
                                            _state.Reply.response = "Fail";
                                            _state.Reply.responsecode = "1";
                                            // Code "2" is a rejection by the surcharge service,
                                            // and its own description is passed on to the reply.
                                            _state.Reply.description = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("description|")).Value.Substring("description|".Length);
                                            doApprehensionExit = true;
                                        }
                                        break;
                                }

                                // Exits after a rejection or parse failure follow the same split
                                // as the service error above.
                                if (doApprehensionExit)
                                {
                                    if (_state.IsEMV && !_state.DoQuickChip)
                                    {
                                        _state.PreserveReply = true;
                                        cmd = new DeviceState(StateManagement.PROCESSING);
                                        _cmdMgr.EnqueueRequest(cmd);
                                        cmd = new EMVSetTagData(EMVCommandType.ABORT_SDK_LIBRARY);
                                        _cmdMgr.EnqueueRequest(cmd);
                                    }
                                    else
                                    {
                                        cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "Declined");
                                        _cmdMgr.EnqueueRequest(cmd);
                                        Thread.Sleep(3000);
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                }
                            }
                            break;
                        // The magstripe host result fills every reply field, sets DispositionHost
                        // from the reply wording, and decides the signature status before the
                        // result message is shown.
                        case "MSRAuthorizationSvcResult":
                            {
                                // Posting is marked complete before the error check, so both
                                // outcomes clear IsPosting.
                                _state.HasPosted = true;
                                _state.IsPosting = false;
                                if (((MSRAuthorizationSvcResult)cmd).Ex != null)
                                {
                                    var exName = ((MSRAuthorizationSvcResult) cmd).Ex.GetType().Name;
                                    var myMsg = ((MSRAuthorizationSvcResult) cmd).Ex.Message;
                                    cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "An ERROR ocurred while authorizing");
                                    _cmdMgr.EnqueueRequest(cmd);
                                    Thread.Sleep(3000);

                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = exName + Environment.NewLine + myMsg;
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };                                    
                                    break;
                                }

                                // Each field is found by its "name|" prefix, and the prefix is cut
                                // off. A field that is absent makes Find return null and throws on
                                // .Value, so every field read here must be present.
                                _state.Reply.response = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("response|")).Value.Substring("response|".Length);
                                _state.Reply.responsecode = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("responsecode|")).Value.Substring("responsecode|".Length);
                                _state.Reply.description = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("description|")).Value.Substring("description|".Length);

                                // The status is sent before the disposition is set. Both compare
                                // the response with "success" ignoring case, so "SUCCESS" counts
                                // as well.
                                SendStatus(_state.Reply.response.Equals("success", StringComparison.InvariantCultureIgnoreCase) ? "Approved" : "Declined");

                                if (_state.Reply.response.Equals("success", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _state.DispositionHost = Disposition.APPROVED;
                                }
                                else
                                {
                                    // A failed reply is classed by its description: timeout and
                                    // connection wording gives TIMEDOUT, "CALL" gives REFERRAL,
                                    // and anything else is a hard decline.
                                    var ud = _state.Reply.description.ToUpper();
                                    // The checks run in order on the uppercased text, timeout
                                    // wording first and then "CALL". A description such as "PLEASE
                                    // CALL" gives REFERRAL, while "TIMED OUT, CALL" gives
                                    // TIMEDOUT.
                                    if (ud.Contains(@"TIMEOUT") || ud.Contains(@"TIMEDOUT") || ud.Contains(@"TIMED OUT") ||
                                        ud.Contains(@"UNABLE TO CONNECT") || ud.Contains(@"COMMUNICATION") ||
                                        ud.Contains(@"RESOLVED"))
                                    {
                                        _state.DispositionHost = Disposition.TIMEDOUT;
                                    }
                                    else if (ud.Contains(@"CALL"))
                                    {
                                        _state.DispositionHost = Disposition.REFERRAL;
                                    }
                                    else
                                    {
                                        _state.DispositionHost = Disposition.DECLINED_HARD;
                                    }
                                }

                                _state.Reply.responseurl = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("responseurl|")).Value.Substring("responseurl|".Length);
                                _state.Reply.authcode = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("authcode|")).Value.Substring("authcode|".Length);
                                _state.Reply.approved = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approved|")).Value.Substring("approved|".Length);
                                _state.Reply.cvv2reply = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("cvv2reply|")).Value.Substring("cvv2reply|".Length);
                                _state.Reply.avsreply = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("avsreply|")).Value.Substring("avsreply|".Length);
                                _state.Reply.gateid = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("gateid|")).Value.Substring("gateid|".Length);

                                if (string.IsNullOrWhiteSpace(_state.Reply.gateid))
                                {
                                    _state.GatewayID = 0;
                                }
                                else
                                {
                                    // int.Parse throws on a gateid that is not numeric. Only an
                                    // empty or blank value maps to 0.
                                    _state.GatewayID = int.Parse(_state.Reply.gateid);
                                }

                                _state.Reply.bankid = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("bankid|")).Value.Substring("bankid|".Length);
                                _state.Reply.corporatecardindicator = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("corporatecardindicator|")).Value.Substring("corporatecardindicator|".Length);
                                _state.Reply.invoiceno = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("invoiceno|")).Value.Substring("invoiceno|".Length);
                                _state.Reply.firstname = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("firstname|")).Value.Substring("firstname|".Length);
                                _state.Reply.lastname = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("lastname|")).Value.Substring("lastname|".Length);
                                _state.Reply.cardtype = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("cardtype|")).Value.Substring("cardtype|".Length);
                                // first6 is filled only from a PAN of at least 13 characters.
                                // Otherwise it is left as it was.
                                if (_state.Pan != null && _state.Pan.Length >= 13)
                                {
                                    // The first six characters come from the stored PAN, while
                                    // last4 comes from the host reply.
                                    _state.Reply.first6 = _state.Pan.Substring(0, 6);
                                }
                                _state.Reply.last4 = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("last4|")).Value.Substring("last4|".Length);
                                _state.Reply.expmonth = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("expmonth|")).Value.Substring("expmonth|".Length);
                                _state.Reply.expyear = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("expyear|")).Value.Substring("expyear|".Length);
                                _state.Reply.processor_token = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("processor_token|")).Value.Substring("processor_token|".Length);
                                _state.Reply.approvedhsaamt = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approvedhsaamt|")).Value.Substring("approvedhsaamt|".Length);
                                _state.Reply.approvedamt = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approvedamt|")).Value.Substring("approvedamt|".Length);

                                // A gift sale that does not return an approved amount reports the
                                // base amount as approved.
                                if (_state.PaymentType == PaymentType.GIFT &&
                                    _state.Amount > 0.00M &&
                                    string.IsNullOrWhiteSpace(_state.Reply.approvedamt))
                                {
                                    // For a 25.00 gift sale with no approvedamt in the reply,
                                    // "25.00" is reported as approved.
                                    _state.Reply.approvedamt = _state.Amount.ToString("F2");
                                }

                                if (string.IsNullOrWhiteSpace(_state.Reply.approvedamt))
                                {
                                    // An empty amount becomes "0", so the decimal.Parse calls
                                    // below never see blank text.
                                    _state.Reply.approvedamt = "0";
                                }

                                decimal cba = 0.00M;
                                decimal tempAmount = decimal.Parse(_state.Reply.approvedamt);
                                // An amount above zero but below the total marks a partial
                                // approval. Cashback is reported as approved only when the
                                // approved amount covers more than the purchase part. For example,
                                // a total of 60.00 with 20.00 cashback and 30.00 approved leaves
                                // cashback at 0.00. A full or zero approval reports the requested
                                // cashback.
                                if (tempAmount > 0.00M && tempAmount < _state.TotalAmount)
                                {
                                    _state.IsPartialApproval = true;
                                    if (tempAmount > (_state.TotalAmount - _state.Cashback))
                                    {
                                        cba = tempAmount - _state.TotalAmount;       //Cashback approved
                                    }
                                }
                                else
                                {
                                    // A full approval of 60.00 with 20.00 requested reports 20.00
                                    // cashback. A zero approval also reports the requested
                                    // cashback.
                                    cba = _state.Cashback;      //Cashback requested
                                }
                                _state.Reply.cashback = cba.ToString("F2");

                                // The reply tip is the sum of the base and additional tips. For
                                // example, 5.00 and 2.00 give "7.00".
                                _state.Reply.tip = (_state.Tip + _state.AdditionalTip).ToString("F2");

                                // Three spaces separate the formatted surcharge from its message.
                                // For example, "3.00" is followed by three spaces and then the
                                // message text.
                                _state.Reply.surcharge = _state.Surcharge.ToString("F2") +
                                                   "   " + _state.SurchargeMessage;

                                _state.Reply.bal = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("bal|")).Value.Substring("bal|".Length);
                                // For magstripe, pindebit depends only on the payment type. The
                                // EMV path decides it from the CVM in the EMVAuthorizationRequest
                                // case.
                                _state.Reply.pindebit = (_state.PaymentType == PaymentType.DEBIT) ? "yes" : "no";

                                // Sources not listed leave entrymode and keyed unchanged.
                                switch (_state.CardSource)
                                {
                                    case CardSource.MAG_STRIPE_CARD_READER:
                                        _state.Reply.entrymode = NorlaZa.EntryMode.MSR.FromEnumToString();
                                        _state.Reply.keyed = "no";
                                        break;
                                    case CardSource.CLESS_INTERFACE:
                                        _state.Reply.entrymode = NorlaZa.EntryMode.CTLS_MSR.FromEnumToString();
                                        _state.Reply.keyed = "no";
                                        break;
                                    case CardSource.MANUAL:
                                        _state.Reply.entrymode = NorlaZa.EntryMode.KEYED.FromEnumToString();
                                        _state.Reply.keyed = "yes";
                                        break;
                                }

                                // Decide if they want to print or sign here
                                if (_state.DispositionHost == Disposition.APPROVED)
                                {
                                    // Approvals below SignatureThreshold, and debit, EBT and the
                                    // listed gift transaction types, never need a signature.
                                    if (decimal.Parse(_state.Reply.approvedamt) < _state.SignatureThreshold)
                                    {
                                        // An approval of 20.00 with a threshold of 25.00 needs no
                                        // signature, whatever the payment type or card source.
                                        _state.SignatureStatus = SignatureStatus.NONE;
                                    }
                                    else
                                    {
                                        if (_state.PaymentType == PaymentType.DEBIT)
                                        {
                                            _state.SignatureStatus = SignatureStatus.NONE;
                                        }
                                        else if (_state.PaymentType == PaymentType.EBT_CASH || _state.PaymentType == PaymentType.EBT_FOOD)
                                        {
                                            _state.SignatureStatus = SignatureStatus.NONE;
                                        }
                                        else if (_state.PaymentType == PaymentType.GIFT &&
                                                 (_ctx.TransactionRequest.transtype.Equals("CREDIT", StringComparison.CurrentCultureIgnoreCase) ||
                                                    _ctx.TransactionRequest.transtype.Equals("VOID", StringComparison.CurrentCultureIgnoreCase) ||
                                                    _ctx.TransactionRequest.transtype.Equals("ACTIVATE", StringComparison.CurrentCultureIgnoreCase) ||
                                                    _ctx.TransactionRequest.transtype.Equals("ADD", StringComparison.CurrentCultureIgnoreCase) ||
                                                    _ctx.TransactionRequest.transtype.Equals("REDEEM", StringComparison.CurrentCultureIgnoreCase) ||
                                                    _ctx.TransactionRequest.transtype.Equals("REPLACE", StringComparison.CurrentCultureIgnoreCase) ||
                                                    _ctx.TransactionRequest.transtype.Equals("BALANCE", StringComparison.CurrentCultureIgnoreCase) || _ctx.TransactionRequest.transtype.Equals("LOAD", StringComparison.CurrentCultureIgnoreCase)))
                                        {
                                            // The transtype comparisons use the current culture
                                            // and ignore case, so "void" matches "VOID".
                                            _state.SignatureStatus = SignatureStatus.NONE;
                                        }
                                        else
                                        {
                                            var decisionMade = true;
                                            // Contactless magstripe approvals below the CVM limit
                                            // for the card's AID prefix need no signature. An AID
                                            // with no limit entry still goes on to the signature
                                            // decision.
                                            if (_state.CardSource == CardSource.CLESS_INTERFACE)
                                            {
                                                // When no AID prefix matches, FirstOrDefault on the
                                                // dictionary returns a default pair with a null Key,
                                                // which is what the Key check below tests.
                                                var limitEntry = _cmdMgr.ClessCVMRequiredLimit.FirstOrDefault(kvp => _state.CLESSMagstripeAID.StartsWith(kvp.Key));
                                                if (limitEntry.Key != null)
                                                {
                                                    // The approved amount, not the total, is compared
                                                    // with the limit. 30.00 approved under a 50.00 limit
                                                    // gives no signature.
                                                    var limit = decimal.Parse(_state.Reply.approvedamt);
                                                    if (limit < limitEntry.Value)
                                                    {
                                                        decisionMade = false;
                                                    }
                                                }
                                            }

                                            if (decisionMade)
                                            {
                                                // These terminal families capture the signature on
                                                // the device (PRESENT). Others capture it after the
                                                // result (DELAYED).
                                                if (_cmdMgr.IsIPP || _cmdMgr.IsICM || _cmdMgr.IsIUP)
                                                {
                                                    _state.SignatureStatus = SignatureStatus.PRESENT;
                                                }
                                                else
                                                {
                                                    _state.SignatureStatus = SignatureStatus.DELAYED;
                                                }
                                            }
                                            else
                                            {
                                                _state.SignatureStatus = SignatureStatus.NONE;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Any host result other than APPROVED needs no signature.
                                    _state.SignatureStatus = SignatureStatus.NONE;
                                }
                                
                                _state.Reply.signaturestatus = _state.SignatureStatus.FromEnumToString();
                                // receiptstatus is set to SUCCESS for every host result, approved
                                // or declined.
                                _state.Reply.receiptstatus = ReceiptStatus.SUCCESS.FromEnumToString();

                                string lcdMessage = null;
                                if (_state.DispositionHost == Disposition.APPROVED)
                                    lcdMessage = "Approved $" + decimal.Parse(_state.Reply.approvedamt).ToString("F2");
                                else
                                {
                                    if (_state.DispositionHost == Disposition.TIMEDOUT)
                                    {
                                        lcdMessage = "Declined - Host Unavailable";
                                    }
                                    else if (_state.DispositionHost == Disposition.REFERRAL)
                                    {
                                        lcdMessage = "Declined - Voice Referral";
                                    }
                                    else
                                    {
                                        lcdMessage = "Declined";
                                    }
                                }


                                // The same message goes both to SendStatus and to the terminal
                                // prompt line.
                                SendStatus(lcdMessage);
                                cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", lcdMessage);
                                _cmdMgr.EnqueueRequest(cmd);
                                // The result message stays on screen for 3 seconds before the next
                                // step.
                                Thread.Sleep(3000);

                                if (_state.DispositionHost == Disposition.APPROVED)
                                {
                                    if (_state.SignatureStatus == SignatureStatus.DELAYED)
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "SignatureCapture" };
                                    }
                                    else
                                    {
                                        _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                    }
                                }
                                else
                                {
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                }
                            }
                            break;            
                        // The EMV host result builds the tag list that answers the kernel as well
                        // as the reply fields. Tags are added to that list before it is sent.
                        case "EMVAuthorizationSvcResult":
                            {
                                // A service exception is treated as a communication error, so the
                                // confirmation handling schedules completion or End instead of a
                                // reversal.
                                if (((EMVAuthorizationSvcResult)cmd).Ex != null)
                                {
                                    _state.DispositionHost = Disposition.COMM_ERROR;

                                    var exName = ((EMVAuthorizationSvcResult) cmd).Ex.GetType().Name;
                                    var myMsg = ((EMVAuthorizationSvcResult) cmd).Ex.Message;
                                    cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "An ERROR ocurred while authorizing");
                                    _cmdMgr.EnqueueRequest(cmd);
                                    Thread.Sleep(3000);

                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = exName + Environment.NewLine + myMsg;
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };                                    
                                    break;
                                }

                                // The host's reply tags are parsed first, because the branches
                                // below add 1011, 1004 or 8A tags to this same list before it is
                                // sent to the kernel.
                                _state.EMVReplyTags = EMVTag.Parse(cmd.ResponseParameterList.Find(x => x.Value.StartsWith("emvreplytags|")).Value.Substring("emvreplytags|".Length));
                                _state.Reply.response = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("response|")).Value.Substring("response|".Length);
                                _state.Reply.responsecode = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("responsecode|")).Value.Substring("responsecode|".Length);
                                _state.Reply.description = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("description|")).Value.Substring("description|".Length);

                                SendStatus(_state.Reply.response.Equals("success", StringComparison.InvariantCultureIgnoreCase) ? "Approved" : "Declined");

                                EMVTag emvTag = null;
                                // For AMEX, when the host sends no 8A, it is built from the last
                                // two bytes of tag 91.
                                if (!string.IsNullOrEmpty(_state.Brand) && _state.Brand.Equals("AMEX"))
                                {
                                    if (_state.EMVReplyTags.FirstOrDefault(x => x.TagId.Equals("8A")) == null)
                                    {
                                        if ((emvTag = _state.EMVReplyTags.FirstOrDefault(x => x.TagId.Equals("91"))) != null)
                                        {
                                            // With a tag 91 value of 10 bytes, startIndex is 8, so
                                            // bytes 8 and 9 become the 8A value. A value shorter
                                            // than two bytes throws.
                                            var startIndex = emvTag.ValueAsByteArray.Length - 2;
                                            var tagData = new [] { emvTag.ValueAsByteArray[startIndex], emvTag.ValueAsByteArray[++startIndex] };
                                            _state.EMVReplyTags.Add(new EMVTag(0x8A, tagData));
                                        }
                                    }
                                }

                                if (_state.Reply.response.Equals("success", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _state.DispositionHost = Disposition.APPROVED;

                                    // On approval, a partial approval adds 1011 "10". After
                                    // earlier bad PINs, 1011 "00" is added instead.
                                    if (_state.IsPartialApproval)
                                    {
                                        var tagData = new[] { (byte)'1', (byte)'0' };
                                        _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                    }
                                    else if (_state.BadPINCount > 0)
                                    {
                                        var tagData = new[] { (byte)'0', (byte)'0' };
                                        _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                    }
                                }
                                else
                                {
                                    // DECLINED_HARD is the default. Each matching wording below
                                    // replaces it, and a decline that matches none of them stays
                                    // hard.
                                    _state.DispositionHost = Disposition.DECLINED_HARD;
                                    var ud = _state.Reply.description.ToUpper();
                                    //uppercase
                                    if (ud.Contains(@"TIMEOUT") || ud.Contains(@"TIMEDOUT") || ud.Contains(@"TIMED OUT") ||
                                        ud.Contains(@"UNABLE TO CONNECT") || ud.Contains(@"COMMUNICATION") || ud.Contains(@"RESOLVED"))
                                    {
                                        // A timeout adds tag 1004 with one ASCII '0' byte, the
                                        // same tag that quick chip sends at status step "R".
                                        _state.DispositionHost = Disposition.TIMEDOUT;
                                        var tagData = new[] { (byte)'0' };
                                        _state.EMVReplyTags.Add(new EMVTag(0x1004, tagData));
                                    }
                                    else if (ud.Contains(@"CALL"))
                                    {
                                        _state.DispositionHost = Disposition.REFERRAL;
                                        var tagData = new[] { (byte)'0', (byte)'1' };
                                        _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                    }
                                    else if (ud.Contains(@"PIN"))
                                    {
                                        if (ud.Contains(@"EXCEED"))
                                        {
                                            _state.DispositionHost = Disposition.DECLINED_PIN;
                                            var tagData = new[] { (byte)'0', (byte)'5' };
                                            _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                        }
                                        else
                                        {
                                            // A description ending in "PIN 775" sets the count to
                                            // 3 before the increment, so it is treated as PIN
                                            // tries exhausted at once.
                                            if(ud.EndsWith(@"PIN 775"))
                                                _state.BadPINCount = 3;

                                            // Fewer than three bad PINs give DECLINED_UNKNOWN and
                                            // clear the gateway EMV tags. This allows another try,
                                            // which the confirmation branch handles by reading the
                                            // card again on this reader source.
                                            if (++_state.BadPINCount >= 3)
                                            {
                                                // With BadPINCount 2 before this reply, the
                                                // increment reaches 3 and the decline becomes final.
                                                // 1011 "05" is added, as for the exceeded-tries
                                                // wording.
                                                _state.DispositionHost = Disposition.DECLINED_PIN;
                                                var tagData = new[] { (byte)'0', (byte)'5' };
                                                _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                            }
                                            else
                                            {
                                                _state.DispositionHost = Disposition.DECLINED_UNKNOWN;
                                                _state.GatewayRequest.emvtags = null;
                                                var tagData = new[] { (byte)'5', (byte)'5' };
                                                _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                            }
                                        }
                                    }
                                    else if ((emvTag = _state.EMVReplyTags.FirstOrDefault(x => x.TagId.Equals("8A"))) != null)
                                    {
                                        // An 8A response code of "55" from the host counts as a
                                        // bad PIN, in the same way as a PIN wording in the
                                        // description.
                                        if (emvTag.Value.Equals("55"))
                                        {
                                            if (++_state.BadPINCount >= 3)
                                            {
                                                _state.DispositionHost = Disposition.DECLINED_PIN;
                                                var tagData = new[] { (byte)'0', (byte)'5' };
                                                _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                            }
                                            else
                                            {
                                                _state.DispositionHost = Disposition.DECLINED_UNKNOWN;
                                                _state.GatewayRequest.emvtags = null;
                                                var tagData = new[] { (byte)'5', (byte)'5' };
                                                _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                            }
                                        }
                                    }
                                }

                                // An 8A tag is always present before sending. One is added from
                                // the disposition if the host gave none.
                                if (_state.EMVReplyTags.FirstOrDefault(x => x.TagId.Equals("8A")) == null)
                                {
                                    var tagData = new byte[2];
                                    // An approval gives "00", a timeout "Z3", and every other
                                    // disposition "05". Each is stored as two ASCII bytes.
                                    if (_state.DispositionHost == Disposition.APPROVED)
                                    {
                                        tagData = "00".ToCharArray().Select(character => (byte)character).ToArray();

                                    }
                                    else if (_state.DispositionHost == Disposition.TIMEDOUT)
                                    {
                                        tagData = "Z3".ToCharArray().Select(character => (byte)character).ToArray();

                                    }
                                    else
                                    {
                                        tagData = "05".ToCharArray().Select(character => (byte)character).ToArray();
                                    }
                                    _state.EMVReplyTags.Add(new EMVTag(0x8A, tagData));
                                }

                                // This reader source also needs a 1011 tag when the result is
                                // approved or a hard decline. Other dispositions get none here.
                                if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                {
                                    if (_state.EMVReplyTags.FirstOrDefault(x => x.TagId.Equals("1011")) == null)
                                    {
                                        if (_state.DispositionHost == Disposition.APPROVED)
                                        {
                                            var tagData = new[] { (byte)'0', (byte)'0' };
                                            _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                        }
                                        else if (_state.DispositionHost == Disposition.DECLINED_HARD)
                                        {
                                            var tagData = new[] { (byte)'0', (byte)'5' };
                                            _state.EMVReplyTags.Add(new EMVTag(0x1011, tagData));
                                        }
                                    }
                                }

                                _state.Reply.responseurl = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("responseurl|")).Value.Substring("responseurl|".Length);

                                _state.Reply.authcode = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("authcode|")).Value.Substring("authcode|".Length);

                                _state.Reply.approved = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approved|")).Value.Substring("approved|".Length);
                                _state.Reply.cvv2reply = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("cvv2reply|")).Value.Substring("cvv2reply|".Length);
                                _state.Reply.avsreply = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("avsreply|")).Value.Substring("avsreply|".Length);

                                _state.Reply.gateid = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("gateid|")).Value.Substring("gateid|".Length);

                                if (string.IsNullOrWhiteSpace(_state.Reply.gateid))
                                {
                                    _state.GatewayID = 0;
                                }
                                else
                                {
                                    _state.GatewayID = int.Parse(_state.Reply.gateid);
                                }
                            
                                _state.Reply.bankid = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("bankid|")).Value.Substring("bankid|".Length);
                                _state.Reply.corporatecardindicator = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("corporatecardindicator|")).Value.Substring("corporatecardindicator|".Length);
                                _state.Reply.invoiceno = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("invoiceno|")).Value.Substring("invoiceno|".Length);
                                _state.Reply.firstname = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("firstname|")).Value.Substring("firstname|".Length);
                                _state.Reply.lastname = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("lastname|")).Value.Substring("lastname|".Length);
                                _state.Reply.cardtype = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("cardtype|")).Value.Substring("cardtype|".Length);
                                // Tag 57 must be present, because First throws otherwise.
                                _state.Reply.first6 = _state.EMVTrack2EquivalentData.First(x => x.TagId.Equals("57")).Value.Substring(0, 6);
                                // last4 comes from the host, while first6 above comes from the
                                // card's tag 57.
                                _state.Reply.last4 = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("last4|")).Value.Substring("last4|".Length);
                                _state.Reply.expmonth = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("expmonth|")).Value.Substring("expmonth|".Length);
                                _state.Reply.expyear = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("expyear|")).Value.Substring("expyear|".Length);
                                _state.Reply.processor_token = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("processor_token|")).Value.Substring("processor_token|".Length);
                                _state.Reply.approvedhsaamt = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approvedhsaamt|")).Value.Substring("approvedhsaamt|".Length);
                                _state.Reply.approvedamt = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approvedamt|")).Value.Substring("approvedamt|".Length);

                                if (string.IsNullOrWhiteSpace(_state.Reply.approvedamt))
                                {
                                    _state.Reply.approvedamt = "0";
                                }

                                decimal cba = 0.00M;
                                decimal tempAmount = decimal.Parse(_state.Reply.approvedamt);
                                // Same partial approval and cashback rules as the magstripe
                                // result.
                                if (tempAmount > 0.00M && tempAmount < _state.TotalAmount)
                                {
                                    _state.IsPartialApproval = true;
                                    if (tempAmount > (_state.TotalAmount - _state.Cashback))
                                    {
                                        cba = tempAmount - _state.TotalAmount;       // Cashback approved
                                    }
                                }
                                else
                                {
                                    cba = _state.Cashback;      // Cashback requested
                                }
                                _state.Reply.cashback = cba.ToString("F2");

                                _state.Reply.tip = (_state.Tip + _state.AdditionalTip).ToString("F2");

                                _state.Reply.surcharge = _state.Surcharge.ToString("F2") +
                                                   "   " + _state.SurchargeMessage;
                                _state.Reply.bal = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("bal|")).Value.Substring("bal|".Length);

                                switch (_state.CardSource)
                                {
                                    case CardSource.ICC_CONTACT_SLOT:
                                        _state.Reply.entrymode = NorlaZa.EntryMode.ICC.FromEnumToString();
                                        _state.Reply.keyed = "no";
                                        break;
                                    case CardSource.USB_CONTACTLESS_CARD_READER:
                                        _state.Reply.entrymode = NorlaZa.EntryMode.CTLS.FromEnumToString();
                                        _state.Reply.keyed = "no";
                                        break;
                                }

                                // Decide if they want to print or sign here
                                if (_state.TransactionType != TransactionType.REFUND ||
                                    _state.DispositionCard != Disposition.DECLINED_CHIP)
                                {
                                    // For a refund whose card disposition is DECLINED_CHIP, this
                                    // whole decision is skipped, and SignatureStatus keeps its
                                    // earlier value.
                                    if (_state.DispositionHost == Disposition.APPROVED)
                                    {
                                        // Contact chip follows ForceSignature or the CVM. This
                                        // reader source reads 1002 from the request and defaults
                                        // to a signature when the tag is missing. Other sources
                                        // read 1002 from the confirmation response.
                                        if (_state.CardSource == CardSource.ICC_CONTACT_SLOT)
                                        {
                                            if (_state.ForceSignature)
                                            {
                                                _state.SignatureStatus = SignatureStatus.DELAYED;
                                            }
                                            else
                                            {
                                                // _state.CVM is set in the EMVAuthorizationRequest
                                                // case from 9F34 or 9F6C. A request with neither tag
                                                // leaves it as it was.
                                                _state.SignatureStatus = _state.CVM.IsSignature
                                                                             ? SignatureStatus.DELAYED
                                                                             : SignatureStatus.NONE;
                                            }
                                        }
                                        else if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                        {
                                            var tagList = _state.EMVAuthorizationRequest.FirstOrDefault(x => x.TagId.Equals("1002"));
                                            if (tagList == null)
                                            {
                                                _state.SignatureStatus = SignatureStatus.DELAYED;
                                            }
                                            else
                                            {
                                                if (_state.ForceSignature)
                                                {
                                                    _state.SignatureStatus = SignatureStatus.DELAYED;
                                                }
                                                else
                                                {
                                                    _state.SignatureStatus = tagList.Value.Equals("1")
                                                                                 ? SignatureStatus.DELAYED
                                                                                 : SignatureStatus.NONE;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // For other sources, the 1002 tag must be in the
                                            // confirmation response, or .Value throws.
                                            var tagList = _state.EMVAuthorizationConfirmationResponse.FirstOrDefault(x => x.TagId.Equals("1002"));
                                            _state.SignatureStatus = tagList.Value.Equals("1")
                                                                         ? SignatureStatus.DELAYED
                                                                         : SignatureStatus.NONE;
                                        }

                                        // A delayed signature becomes a device capture on these
                                        // terminal families.
                                        if (_state.SignatureStatus == SignatureStatus.DELAYED &&
                                            (_cmdMgr.IsIPP || _cmdMgr.IsICM || _cmdMgr.IsIUP))
                                            _state.SignatureStatus = SignatureStatus.PRESENT;
                                    }
                                    else
                                    {
                                        _state.SignatureStatus = SignatureStatus.NONE;
                                    }
                                }

                                _state.Reply.signaturestatus = _state.SignatureStatus.FromEnumToString();
                                _state.Reply.receiptstatus = NorlaZa.ReceiptStatus.SUCCESS.FromEnumToString();

                                if (_state.TransactionType == TransactionType.REFUND &&
                                    _state.DispositionCard == Disposition.DECLINED_CHIP)
                                {
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };
                                }
                                else
                                {
                                    // Quick chip already answered the kernel at step "R", so only
                                    // the result message and the following step remain.
                                    if (_state.IsEMV && _state.DoQuickChip)
                                    {
                                        string lcdMessage = null;

                                        StateMachine.Data nextStep = null;
                                        if (_state.DispositionHost == Disposition.APPROVED)
                                        {
                                            if (_state.SignatureStatus == SignatureStatus.DELAYED)
                                            {
                                                nextStep = new StateMachine.Data { NextStep = "SignatureCapture" };
                                            }
                                            else
                                            {
                                                nextStep = new StateMachine.Data { NextStep = "End" };
                                            }

                                            // The approved amount is shown, not the total. For
                                            // example, an approvedamt of "12.5" shows "Approved
                                            // $12.50".
                                            lcdMessage = "Approved $" + decimal.Parse(_state.Reply.approvedamt).ToString("F2");
                                        }
                                        else
                                        {
                                            nextStep = new StateMachine.Data { NextStep = "End" };

                                            if (_state.DispositionHost == Disposition.TIMEDOUT)
                                            {
                                                lcdMessage = "Declined - Host Unavailable";
                                            }
                                            else if (_state.DispositionHost == Disposition.REFERRAL)
                                            {
                                                lcdMessage = "Declined - Voice Referral";
                                            }
                                            else
                                            {
                                                lcdMessage = "Declined";
                                            }
                                        }

                                        SendStatus(lcdMessage);
                                        cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", lcdMessage);
                                        _cmdMgr.EnqueueRequest(cmd);
                                        Thread.Sleep(3000);

                                        _state.NextStep = nextStep;
                                    }
                                    else
                                    {
                                        // Full EMV sends the host reply now only on this reader
                                        // source or when the kernel is already at step "R".
                                        // Otherwise the EMVStatus "R" branch sends it once
                                        // HasPosted is set below.
                                        if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER ||
                                            _state.EMVStatus.CurrentStep.Equals("R"))
                                        {
                                            _state.EMVResponseSent = true;

                                            if (_state.DispositionHost == Disposition.TIMEDOUT)
                                            {
                                                Thread.Sleep(500);
                                            }

                                            // The list sent is the one built above, including any
                                            // 8A, 1011 or 1004 tags added from the disposition.
                                            cmd = new EMVAuthorizationResponse(_state.EMVReplyTags);
                                            _cmdMgr.EnqueueRequest(cmd);
                                        }
                                    }
                                }

                                // Set last, after EMVReplyTags is complete, because the EMVStatus
                                // "R" branch sends the reply only when HasPosted is true.
                                _state.HasPosted = true;
                                _state.IsPosting = false;
                            }
                            break;
                        case "EMVReverseAuthorizationSvcResult":
                            {
                                if (((EMVReverseAuthorizationSvcResult)cmd).Ex != null)
                                {
                                    _state.DispositionHost = Disposition.COMM_ERROR;

                                    var exName = ((EMVReverseAuthorizationSvcResult) cmd).Ex.GetType().Name;
                                    var myMsg = ((EMVReverseAuthorizationSvcResult) cmd).Ex.Message;
                                    cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "An ERROR ocurred while posting");
                                    _cmdMgr.EnqueueRequest(cmd);
                                    Thread.Sleep(3000);

                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = exName + Environment.NewLine + myMsg;

                                    // Both outcomes of the reversal release the waiter on
                                    // "EMVReverseAuthorizationSvcResult".
                                    if (_multipleEventWait != null)
                                    {
                                        _multipleEventWait.Set("EMVReverseAuthorizationSvcResult");
                                    }
                                    break;
                                }
                                else
                                {
                                    // A successful reversal only marks posting as finished. No
                                    // reply field is read from this result.
                                    _state.HasPosted = true;
                                    _state.IsPosting = false;
                                    if (_multipleEventWait != null)
                                    {
                                        _multipleEventWait.Set("EMVReverseAuthorizationSvcResult");
                                    }
                                }
                            }
                            break;
                        case "EMVOfflineChipDeclinedSvcResult":
                            {
                                if (((EMVOfflineChipDeclinedSvcResult)cmd).Ex != null)
                                {
                                    _state.DispositionHost = Disposition.COMM_ERROR;

                                    var exName = ((EMVOfflineChipDeclinedSvcResult) cmd).Ex.GetType().Name;
                                    var myMsg = ((EMVOfflineChipDeclinedSvcResult) cmd).Ex.Message;
                                    cmd = new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "An ERROR ocurred while posting");
                                    _cmdMgr.EnqueueRequest(cmd);
                                    Thread.Sleep(3000);

                                    _state.Reply.response = "Error";
                                    _state.Reply.responsecode = "2";
                                    _state.Reply.description = exName + Environment.NewLine + myMsg;
                                    _state.NextStep = new StateMachine.Data { NextStep = "End" };                                    
                                    if (_multipleEventWait != null)
                                    {
                                        _multipleEventWait.Set("EMVOfflineChipDeclinedSvcResult");
                                    }
                                    break;
                                }
                                else
                                {
                                    _state.Reply.response = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("response|")).Value.Substring("response|".Length);

                                    _state.Reply.responsecode = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("responsecode|")).Value.Substring("responsecode|".Length);

                                    _state.Reply.description = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("description|")).Value.Substring("description|".Length);

                                    // A TVR showing the requested service is not allowed is added
                                    // to the description of the offline decline post.
                                    if (_state.TVR != null && _state.TVR.RequestedServiceNotAllowed)
                                        _state.Reply.description += "\r\nRequested Service Not Allowed";

                                    _state.Reply.responseurl = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("responseurl|")).Value.Substring("responseurl|".Length);

                                    _state.Reply.authcode = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("authcode|")).Value.Substring("authcode|".Length);

                                    _state.Reply.approved = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approved|")).Value.Substring("approved|".Length);
                                    _state.Reply.cvv2reply = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("cvv2reply|")).Value.Substring("cvv2reply|".Length);
                                    _state.Reply.avsreply = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("avsreply|")).Value.Substring("avsreply|".Length);

                                    _state.Reply.gateid = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("gateid|")).Value.Substring("gateid|".Length);

                                    if (string.IsNullOrWhiteSpace(_state.Reply.gateid))
                                    {
                                        _state.GatewayID = 0;
                                    }
                                    else
                                    {
                                        _state.GatewayID = int.Parse(_state.Reply.gateid);
                                    }

                                    _state.Reply.bankid = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("bankid|")).Value.Substring("bankid|".Length);
                                    _state.Reply.corporatecardindicator = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("corporatecardindicator|")).Value.Substring("corporatecardindicator|".Length);
                                    _state.Reply.invoiceno = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("invoiceno|")).Value.Substring("invoiceno|".Length);
                                    _state.Reply.firstname = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("firstname|")).Value.Substring("firstname|".Length);
                                    _state.Reply.lastname = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("lastname|")).Value.Substring("lastname|".Length);
                                    _state.Reply.cardtype = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("cardtype|")).Value.Substring("cardtype|".Length);

                                    // first6 is taken only when track data exists, and tag 57 must
                                    // then be in it.
                                    if (_state.EMVTrack2EquivalentData != null)
                                    {
                                        _state.Reply.first6 = _state.EMVTrack2EquivalentData.First(x => x.TagId.Equals("57")).Value.Substring(0, 6);
                                    }

                                    _state.Reply.last4 = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("last4|")).Value.Substring("last4|".Length);
                                    _state.Reply.expmonth = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("expmonth|")).Value.Substring("expmonth|".Length);
                                    _state.Reply.expyear = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("expyear|")).Value.Substring("expyear|".Length);
                                    _state.Reply.processor_token = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("processor_token|")).Value.Substring("processor_token|".Length);
                                    _state.Reply.approvedhsaamt = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approvedhsaamt|")).Value.Substring("approvedhsaamt|".Length);
                                    _state.Reply.approvedamt = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("approvedamt|")).Value.Substring("approvedamt|".Length);

                                    if (string.IsNullOrWhiteSpace(_state.Reply.approvedamt))
                                    {
                                        _state.Reply.approvedamt = "0";
                                    }

                                    decimal cba = 0.00M;
                                    decimal tempAmount = decimal.Parse(_state.Reply.approvedamt);
                                    // Cashback is always reported as 0.00 for an offline chip
                                    // decline.
                                    _state.Reply.cashback = cba.ToString("F2");

                                    _state.Reply.tip = (_state.Tip + _state.AdditionalTip).ToString("F2");
                                    _state.Reply.surcharge = _state.Surcharge.ToString("F2") +
                                                             "   " + _state.SurchargeMessage;
                                    _state.Reply.bal = cmd.ResponseParameterList.Find(x => x.Value.StartsWith("bal|")).Value.Substring("bal|".Length);

                                    switch (_state.CardSource)
                                    {
                                        case CardSource.ICC_CONTACT_SLOT:
                                            _state.Reply.entrymode = NorlaZa.EntryMode.ICC.FromEnumToString();
                                            _state.Reply.keyed = "no";
                                            break;
                                        case CardSource.USB_CONTACTLESS_CARD_READER:
                                            _state.Reply.entrymode = NorlaZa.EntryMode.CTLS.FromEnumToString();
                                            _state.Reply.keyed = "no";
                                            break;
                                    }

                                    _state.Reply.receiptstatus = NorlaZa.ReceiptStatus.SUCCESS.FromEnumToString();
                                    // An offline chip decline never needs a signature.
                                    _state.SignatureStatus = SignatureStatus.NONE;
                                    
                                    _state.HasPosted = true;
                                    _state.IsPosting = false;

                                    if (_state.CardSource == CardSource.USB_CONTACTLESS_CARD_READER)
                                    {
                                        // On this reader source, gateid "0" is reported as a
                                        // declined post and anything else as approved. Both carry
                                        // the chip-decline prefix.
                                        if (_state.Reply.gateid.Equals("0"))
                                        {
                                            _state.Reply.description = "Posting Declined";
                                        }
                                        else
                                        {
                                            _state.Reply.description = "Posting Approved";
                                        }

                                        // For example, a gateid of "0" gives "CHIP_DECLINED", a
                                        // line break and then "Posting Declined".
                                        _state.Reply.description = "CHIP_DECLINED\r\n" + _state.Reply.description;
                                    }
                                }
                            }

                            // Runs for every reply of the offline decline post; an error
                            // releases the waiter above, so the waiter is always released.
                            if (_multipleEventWait != null)
                            {
                                _multipleEventWait.Set("EMVOfflineChipDeclinedSvcResult");
                            }
                            break;
                        case "EMVCompletionTagsSvcResult":
                            {
                                // A completion tags result only releases its waiter. No reply
                                // field or next step changes.
                                if (_multipleEventWait != null)
                                {
                                    _multipleEventWait.Set("EMVCompletionTagsSvcResult");
                                }
                            }
                            break;
                        case "SignatureUploadSvcResult":
                            {
                                // The upload result ends the transaction without its content being
                                // read.
                                _state.NextStep = new StateMachine.Data { NextStep = "End" };
                            }
                            break;
                        // Answers to the LogMessage request queued for an unknown card source are
                        // ignored.
                        case "LogMessage":
                            {
                                // NOP
                            }
                            break;
                        case "ExceptionThrown":
                            {
                                // NOP
                            }
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                // Joining the exception to the text calls its ToString, so the log holds the type,
                // the message and the stack trace.
                WriteLog("Transaction.CallBack: Exception: " + ex);
                // The exception is logged and rethrown to the caller. The lock is released as the
                // stack unwinds.
                throw;
            }
        }
    }
}
