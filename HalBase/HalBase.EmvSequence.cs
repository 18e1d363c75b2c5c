/*
 * Runs an EMV card transaction from the first cryptogram request to the final reply, and runs the
 * simpler swiped or keyed path. The EMV path first asks the device for the first GEN AC. It then
 * posts to the host, looping while the host reports an invalid PIN and PIN tries remain. It then
 * asks the device for the second GEN AC with the host's result and reports that cryptogram back to
 * the host. It voids the sale when the chip declines an approved transaction or the connection
 * failed. Both paths share Config, DeviceApi and Log, and both report results through the device's
 * status callback.
 */
using System;
using System.Collections.Generic;
using TaldeTo;
using DeviceFramework;
using DeviceFramework.Data;
using DeviceFramework.CommonTypes;
using NorlaZa;

namespace FenviLin
{
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Checks the host's response first: "Success", in any case, gives Approved or
        /// ApprovedPartially. Otherwise the description is tested by substring in a fixed order,
        /// and the first match wins. For example, "TIMED OUT ENTERING PIN" gives UnableToConnect,
        /// not InvalidPin.
        /// </summary>
        private static TransactionResult GetTransactionResultFromResponseData(string response, string description, string approvedAmount, decimal totalAmount)
        {
            if (response.Equals("Success", StringComparison.OrdinalIgnoreCase))
            {
                return IsApprovedPartially(approvedAmount, totalAmount) ? TransactionResult.ApprovedPartially : TransactionResult.Approved;
            }

            // Stops here on a null description, because the substring tests below cannot run on
            // null.
            if (description == null) return TransactionResult.Undefined;

            // Timeout and connection phrases are tested before every other rule, so their wording
            // decides the result even when "PIN" or "CALL" also appears.
            if (description.Contains("TIMEOUT", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("TIMEDOUT", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("TIMED OUT", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("UNABLE TO CONNECT", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("COMMUNICATION", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("The remote name could not be resolved", StringComparison.OrdinalIgnoreCase))
                return TransactionResult.UnableToConnect;

            if (description.Contains("CALL", StringComparison.OrdinalIgnoreCase))
                return TransactionResult.VoiceReferral;

            // These two are tested before the generic PIN rule. Without this order, "INVALID PIN
            // 775" would fall into that rule and come out as InvalidPin.
            if (description.Contains("INVALID PIN 775", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("DECLINED 775", StringComparison.OrdinalIgnoreCase))
                return TransactionResult.PinTryExceeded;

            // Any other description containing PIN is split by EXCEED. "PIN TRIES EXCEEDED" gives
            // PinTryExceeded, and "INCORRECT PIN" gives InvalidPin.
            if (description.Contains("PIN", StringComparison.OrdinalIgnoreCase))
                return description.Contains("EXCEED", StringComparison.OrdinalIgnoreCase) ? TransactionResult.PinTryExceeded : TransactionResult.InvalidPin;

            // This is an exact match, not a substring, so "CHIP_DECLINED BY CARD" falls through to
            // the plain Declined below.
            if (description.Equals("CHIP_DECLINED", StringComparison.OrdinalIgnoreCase))
                return TransactionResult.DeclinedByChip;

            return TransactionResult.Declined;
        }

        /// <summary>
        /// Drives the EMV contact flow and packs every outcome into a SequenceResponse. Each early
        /// exit sets TransactionResult.Error and SignatureStatus.NotNeeded, and carries as much as
        /// is known at that point: the initiation response, the GateId once the host has replied,
        /// and the completion response once the second GEN AC has run.
        /// </summary>
        private SequenceResponse EmvTransactionSequence(HalTransactionData txnData, CardData cardData)
        {
            var locale = cardData.SelectedLocale;
            var statusUpdate = txnData.StatusUpdate;
            // If the first GEN AC fails, nothing has been sent to the host. The result already
            // rewritten by PerformFirstGenAc is returned unchanged.
            var txnInitRes = PerformFirstGenAc(txnData, cardData);
            if (txnInitRes.Result.IsNotCompleted)
                return new SequenceResponse {
                    Result = txnInitRes.Result,
                    TransactionResult = TransactionResult.Error,
                    SignatureStatus = SignatureStatus.NotNeeded,
                    TransactionInitiationResponse = txnInitRes,
                    DeviceMessage = locale.TransactionError,
                };
            var emvTags = txnInitRes.Tags;
            var ePinData = ProcessPinData(txnInitRes, statusUpdate, locale, out bool isPinByPassed);
            int? gateId = null;
            // reenterPinCounter is the attempt number given to each PIN re-entry. pinTryRemainder
            // chooses the prompt. With OnlinePinTryCount 3, the first re-entry is attempt 1 with
            // remainder 2 and gets the normal prompt. The second is attempt 2 with remainder 1 and
            // gets the last-try prompt. A third InvalidPin then meets counter 3 >= 3 and leaves
            // the loop, so the host is posted to at most three times.
            int reenterPinCounter = 1;
            int pinTryRemainder = Config.TransConfig.OnlinePinTryCount - 1;

            DeviceTransactionReply serverResponse;
            List<Parameter> tagsV2;
            TransactionResult transactionResult;

            // Each pass posts once to the host. The loop repeats only when the host answers
            // InvalidPin and another try is allowed.
            while (true)
            {
                // Cancellation is switched off while the host request is in flight. It is switched
                // back on only before a PIN re-entry, and the next pass switches it off again.
                DisableTransactionCancellation("EmvTransactionSequence", locale);
                Log.WriteTrace("FenviLin.EmvTransactionSequence: OnTransactionEventAsync. SubmitTransaction.", Logger.RecordType.Trace);
                // The device event is started before the host post and awaited only after it, so
                // the two run at the same time.
                var onSubmitTransactionEventAsync = DeviceApi.OnTransactionEventAsync(TransactionStep.SubmitTransaction, txnData, cardData);
                try
                {
                    statusUpdate.Invoke(locale.PosProcessing);
                    serverResponse = SubmitTransaction(txnData, txnData.Request, emvTags, ePinData, cardData, out tagsV2, out transactionResult);
                    int parsedGateId;
                    // A null or non-numeric gateid leaves parsedGateId at 0. gateId is therefore
                    // always a number after the first pass, and 0 means the id is unknown, which
                    // the check before posting the completion relies on.
                    int.TryParse(serverResponse.gateid, out parsedGateId);
                    gateId = parsedGateId;

                    Log.Write($"EmvTransactionSequence: Transaction posted, gateId: {serverResponse.gateid ?? "[null]"}, " +
                              $"Response: '{serverResponse.response}', Description: '{serverResponse.description}'.", Logger.RecordType.Information);
                    // Response codes 98 and 99 end the sequence at once with InternalFailure,
                    // whatever the rest of the reply says.
                    switch (serverResponse.responsecode)
                    {
                        case "98":
                            return new SequenceResponse
                            {
                                Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured with datakeys"},
                                GateId = gateId,
                                TransactionResult = TransactionResult.Error,
                                SignatureStatus = SignatureStatus.NotNeeded,
                                TransactionInitiationResponse = txnInitRes,
                                DeviceMessage = locale.TransactionError,
                            };

                        case "99":
                            return new SequenceResponse
                            {
                                Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured for encryption" },
                                GateId = gateId,
                                TransactionResult = TransactionResult.Error,
                                SignatureStatus = SignatureStatus.NotNeeded,
                                TransactionInitiationResponse = txnInitRes,
                                DeviceMessage = locale.TransactionError,
                            };
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the status callback or the host post ends the sequence
                    // here. GateId is not set on this exit.
                    return new SequenceResponse
                    {
                        Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = ex.Message },
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        TransactionInitiationResponse = txnInitRes,
                        DeviceMessage = locale.TransactionError,
                    };
                }

                // This blocks until the device event started before the post finishes. A failed
                // event aborts the sequence even though the host has already answered.
                var onSubmitTransactionEventResult = onSubmitTransactionEventAsync.Result;
                if (onSubmitTransactionEventResult.IsNotCompleted)
                    return new SequenceResponse
                    {
                        Result = onSubmitTransactionEventResult,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        TransactionInitiationResponse = txnInitRes,
                        DeviceMessage = GetDeviceErrorMessage(onSubmitTransactionEventResult.Code, locale),
                    };

                // Every result other than InvalidPin leaves the loop with the last host reply,
                // tags and result.
                if (transactionResult != TransactionResult.InvalidPin) break;
                if (reenterPinCounter >= Config.TransConfig.OnlinePinTryCount)
                {
                    Log.Write("EmvTransactionSequence: Invalid PIN entered. No more tries.", Logger.RecordType.Information);
                    break;
                }

                // Cancellation is allowed again so the customer can cancel at the PIN prompt.
                EnableTransactionCancellation("EmvTransactionSequence");
                // The counter is passed before it is incremented, so re-entries are numbered 1, 2
                // and so on.
                ePinData = ReenterEmvPin(txnData, cardData, tagsV2, reenterPinCounter++, pinTryRemainder);
                if (ePinData.Result.IsNotCompleted)
                    return new SequenceResponse
                    {
                        Result = ePinData.Result,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        TransactionInitiationResponse = txnInitRes,
                        DeviceMessage = (!string.IsNullOrEmpty(ePinData.DeviceMessage)) ? ePinData.DeviceMessage : locale.TransactionError,
                    };

                // PIN re-entry may return new EMV tags for the next post. If it returns none, the
                // tags from the first GEN AC or the last re-entry stay in use.
                if (ePinData.UpdatedTags != null) emvTags = ePinData.UpdatedTags;
                Log.Write("EmvTransactionSequence: PIN entered.", Logger.RecordType.Information);
                --pinTryRemainder;
            }

            decimal parsedApprovedAmt;
            // A missing or unparsable approved amount becomes 0.00 before it is given to the
            // second GEN AC.
            decimal approvedAmount = decimal.TryParse(serverResponse.approvedamt, out parsedApprovedAmt) ? parsedApprovedAmt : 0.00M;

            // Asks the card for its second cryptogram using the host's final result, the approved
            // amount and the tags from the last host reply.
            var txnCompletionResult = DeviceApi.TransactionCompletion(txnData, cardData, transactionResult, approvedAmount, tagsV2);

            if (txnCompletionResult.Result.IsNotCompleted)
            {
                Log.Write($"EmvTransactionSequence: Error. 2nd GEN AC have failed. {txnCompletionResult.Result}", Logger.RecordType.Error);
                if (txnCompletionResult.Result.IsNotCompleted)
                    return new SequenceResponse
                    {
                        Result = txnCompletionResult.Result,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        GateId = gateId,
                        TransactionInitiationResponse = txnInitRes,
                        TransactionCompletionResponse = txnCompletionResult,
                        DeviceMessage = GetDeviceErrorMessage(txnCompletionResult.Result.Code, locale),
                    };
            }

            Log.Write($"EmvTransactionSequence: 2nd GEN AC successful. CID: '{txnCompletionResult.CID?.ToHex() ?? "[null]"}', " +
                $"TSI: '{txnCompletionResult.TSI?.ToHex() ?? "[null]"}', TVR: '{txnCompletionResult.TVR?.ToHex() ?? "[null]"}', " +
                $"ARC: '{txnCompletionResult.ARC?.ToAsciiString() ?? "[null]"}', Scripts: {txnCompletionResult.ScriptResults != null}.", Logger.RecordType.Information);

            // Only the first CID byte is wrapped. cid stays null when the card returned no CID,
            // and the TC and AAC checks below then never match.
            var cid = txnCompletionResult.CID != null ? new CID((byte)txnCompletionResult.CID[0]) : null;
            // Contact-specific messages are used only when a CID exists and the transaction type
            // is not "credit". Otherwise the generic messages for the result are used.
            var statusMessages = (cid != null && txnData.TransactionType != "credit") ? GetStatusMessagesContact(cid, transactionResult,
                IsApprovedPartially(serverResponse.approvedamt, txnData.TotalAmount), locale) : GetStatusMessages(transactionResult, locale);
            // A default ReplyMessageType means no message pair was found for this CID and result,
            // so the CID is reported as invalid.
            if (statusMessages.Equals(default(ReplyMessageType)))
                return new SequenceResponse
                {
                    Result = new ResultType { Code = CommandStatusType.InvalidResponse, Message = $"Device returned invalid CID2 value '{cid}'" },
                    TransactionResult = TransactionResult.Error,
                    SignatureStatus = SignatureStatus.NotNeeded,
                    GateId = gateId,
                    TransactionInitiationResponse = txnInitRes,
                    TransactionCompletionResponse = txnCompletionResult,
                    DeviceMessage = locale.TransactionError,
                };

            Log.Write("EmvTransactionSequence: Transaction status: " + statusMessages.Pos, Logger.RecordType.Information);

            // gateId is 0 when the host's gateid was absent or not numeric, and in that case the
            // completion is not posted.
            if (gateId != 0)
            {
                // The completion is posted before any reversal below. A failure here ends the
                // sequence without voiding.
                var completionResult = PostTransactionCompletion(txnData, txnCompletionResult, tagsV2, serverResponse, statusUpdate, locale);
                if (completionResult.IsNotCompleted)
                    return new SequenceResponse
                    {
                        Result = new ResultType { Code = CommandStatusType.InvalidResponse, Message = completionResult.Result.Message },
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        GateId = gateId,
                        TransactionInitiationResponse = txnInitRes,
                        TransactionCompletionResponse = txnCompletionResult,
                        DeviceMessage = GetDeviceErrorMessage(completionResult.Result.Code, locale),
                    };
            }else
                Log.Write("FenviLin.EmvTransactionSequence: Warning. Unable to post the completion, gateId is unknown.", Logger.RecordType.Warning);

            // These transaction types can be reversed. A chip decline (AAC) of a host-approved
            // transaction is voided as "OfflineChip", and the result becomes DeclinedByChip. A
            // connection failure is voided as "TimeoutReversal", and the result stays
            // UnableToConnect. Either way serverResponse is replaced by the marked-failed reply.
            if (txnData.TransactionType == "sale" || txnData.TransactionType == "auth" || txnData.TransactionType == "credit" ||
                txnData.TransactionType == "offline" || txnData.TransactionType == "offlineauth")
            {
                // declined offline by Chip, transaction was approved/partially-approved on the base
                if (Emv.IsApproved(transactionResult) && cid != null && cid.IsAAC)
                {
                    serverResponse = VoidTransactionAfterCompletion(cardData, txnData, emvTags, txnCompletionResult, serverResponse, "OfflineChip", gateId, locale);
                    transactionResult = TransactionResult.DeclinedByChip;
                }
                // timeout, transaction may have been approved on the base
                else if (transactionResult == TransactionResult.UnableToConnect)
                    serverResponse = VoidTransactionAfterCompletion(cardData, txnData, emvTags, txnCompletionResult, serverResponse, "TimeoutReversal", gateId, locale);
            }

            // statusMessages was chosen before any reversal above, so it reflects the pre-void
            // result.
            statusUpdate.Invoke(statusMessages.Pos);
            Log.WriteTrace("FenviLin.EmvTransactionSequence: ProcessTransactionResult.", Logger.RecordType.Trace);
            // The device receives the final result and reply after any reversal, so a voided
            // transaction is shown as declined.
            var onTransactionResultAsync = DeviceApi.ProcessTransactionResult(txnData, cardData, transactionResult, statusMessages.Device, false, serverResponse, tagsV2);
            var onTransactionResultResult = onTransactionResultAsync;

            if (onTransactionResultResult.IsNotCompleted)
                return new SequenceResponse
                {
                    Result = onTransactionResultResult,
                    TransactionResult = TransactionResult.Error,
                    SignatureStatus = SignatureStatus.NotNeeded,
                    GateId = gateId,
                    TransactionInitiationResponse = txnInitRes,
                    TransactionCompletionResponse = txnCompletionResult,
                    DeviceMessage = GetDeviceErrorMessage(onTransactionResultResult.Code, locale),
                };

            var cvmMethod = GetSelectedCvmMethod(emvTags);
            // A bypassed PIN counts only when the selected AID is a common debit AID.
            var isPinBypassed = txnInitRes.PinResult == PinResultType.PinBypassed && Config.TransConfig.IsCommonDebitAID(cardData.SelectedAid);
            SignatureStatus signatureRequired;
            // A signature is wanted in two cases. The first is when the device flagged it or the
            // CVM code is "1E", and the card's final cryptogram is a TC. The second is when a
            // common-debit PIN bypass is configured to fall back to signature. If signatures are
            // disabled for the transaction, the status becomes NotSupported instead of Needed.
            if (((txnInitRes.SignatureFlag || cvmMethod == "1E") && cid != null && cid.IsTC) ||
                (isPinBypassed && Config.ProcessorConfig.IsCommonDebitPinBypassToSignature))
            {
                signatureRequired = txnData.IsSignatureEnabled ? SignatureStatus.Needed : SignatureStatus.NotSupported;
            }else
                signatureRequired = SignatureStatus.NotNeeded;
            Log.Write($"EmvTransactionSequence: Signature required status: {signatureRequired}, " +
                $"Transaction result: {transactionResult}, " +
                $"Device signature flag: {txnInitRes.SignatureFlag}, " +
                $"DF6F type: {cvmMethod}, " +
                $"Is PIN bypassed on Common Debit: {isPinBypassed}, " +
                $"Common Debit bypass requires signature: {Config.ProcessorConfig.IsCommonDebitPinBypassToSignature}.", Logger.RecordType.Information);

            var cardType = cardData.DetectedCardType;
            // pindebit is always "No" for credit, gift and loyalty cards. Any other card gets
            // "Yes" only when cashback was prompted and the country code is null or "0840".
            switch (cardType)
            {
                case CardType.Credit:
                case CardType.Gift:
                case CardType.Loyalty:
                    serverResponse.pindebit = "No";
                    break;

                default:
                    serverResponse.pindebit = (cardData.CountryCode == null || cardData.CountryCode == "0840") && cardData.PromptForCashback ? "Yes" : "No";
                    break;
            }

            // On success DeviceMessage is left unset. The message already went to the device
            // through ProcessTransactionResult.
            return new SequenceResponse
            {
                Result = ResultType.Completed,
                DeviceTransactionReply = serverResponse,
                TransactionResult = transactionResult,
                SignatureStatus = signatureRequired,
                GateId = gateId,
                TransactionInitiationResponse = txnInitRes,
                TransactionCompletionResponse = txnCompletionResult,
            };
        }

        /// <summary>
        /// Sends the card's second GEN AC data back to the host as a TLV string. It returns
        /// Completed without contacting the host when the gateid is not an integer or there is
        /// nothing to send. The host's answer is only logged, so a declined completion still counts
        /// as Completed.
        /// </summary>
        private DeviceResponseType PostTransactionCompletion(HalTransactionData txnData, 
            TransactionCompletionResponse txnCompletionResult,
            List<Parameter> hostTags, DeviceTransactionReply serverResponse, CallbackAsTask<string> statusUpdate, Locale locale)
        {
            int gateId;
            if (!int.TryParse(serverResponse.gateid, out gateId))
            {
                Log.Write("PostTransactionCompletion: Transaction completion posting skipped.", Logger.RecordType.Trace);
                return DeviceResponseType.Completed;
            }

            var tags = new List<Parameter>();
            // Each cryptogram field is added only when the device returned it, using the EMV tags
            // 9F26 (cryptogram), 9F27 (CID), 95 (TVR) and 9B (TSI).
            if (txnCompletionResult.AC != null)
                tags.Add(new Parameter("9F26", txnCompletionResult.AC));
            if (txnCompletionResult.CID != null)
                tags.Add(new Parameter("9F27", txnCompletionResult.CID));
            if (txnCompletionResult.TVR != null)
                tags.Add(new Parameter("95", txnCompletionResult.TVR));
            if (txnCompletionResult.TSI != null)
                tags.Add(new Parameter("9B", txnCompletionResult.TSI));

            Parameter arcParameter;
            // The ARC (8A) comes from the card when it is exactly 2 bytes. Otherwise the host's 8A
            // tag is used, and when none exists and config requires an ARC, the host's "1011" tag.
            // For example, a 3-byte card ARC falls back to the host's 8A.
            if (txnCompletionResult.ARC != null && txnCompletionResult.ARC.Length == 2)
            {
                arcParameter = new Parameter("8A", txnCompletionResult.ARC);
            }else
                arcParameter = hostTags?.GetParameter("8A");

            if (arcParameter == null && Config.ProcessorConfig.IsArcRequiredInCompletion)
                arcParameter = hostTags?.GetParameter("1011");

            // Whichever ARC was picked is sent only if its value is a 2-byte array. Any other
            // value is dropped silently.
            if (arcParameter != null)
            {
                var arcBytes = arcParameter.Value as byte[];
                if (arcBytes != null && arcBytes.Length == 2)
                    tags.Add(arcParameter);
            }

            var scriptResults = txnCompletionResult.ScriptResults;
            // Script results are sent as hex text under DF6F, prefixed with "ScriptResults=".
            if (scriptResults != null && scriptResults.Length != 0)
                tags.Add(new Parameter("DF6F", "ScriptResults=" + scriptResults.ToHex()));

            if (tags.Count == 0)
            {
                Log.Write("PostTransactionCompletion: Nothing to post in completion. Transaction completion posting skipped.", Logger.RecordType.Information);
                return DeviceResponseType.Completed;
            }

            statusUpdate.Invoke(locale.PosCompletingTransaction);
            Log.WriteTrace("FenviLin.PostTransactionCompletion: ProcessTransactionCompletion.", Logger.RecordType.Trace);

            var commConfig = Config.CommConfig;
            // Proxy settings are applied only when CommConfig has a proxy section. Otherwise the
            // client's own defaults apply.
            var transact = new Transact
            {
                debug = Config.IsDebug,
                transURL = commConfig.TransUrl,
                statsURL = commConfig.StatsUrl,
            };
            if (commConfig.Proxy != null)
            {
                transact.UsePreconfigProxy = commConfig.Proxy.UseDefaultProxy;
                transact.Proxy = commConfig.Proxy.Proxy;
            }

            var request = new Transact.ProcessTransactionCompletionRequest
            {
                gateid = gateId,
                username = txnData.Request.username,
                password = txnData.Request.password,
                emvtags = DeviceFramework.CommonTypes.Tlv.ToTlvString(tags)
            };
            // A copy with the password masked is used only for logging, so the real credentials
            // never reach the log.
            var loggedRequest = new Transact.ProcessTransactionCompletionRequest
            {
                gateid = request.gateid,
                username = request.username,
                password = "********",
                emvtags = request.emvtags
            };
            Log.Write("FenviLin.PostTransactionCompletion: Raw request to the server: " + loggedRequest.Serialize(), Logger.RecordType.Communication);

            Transact.ProcessTransactionCompletionReply response;
            try
            {
                // An exception becomes InternalFailure. A null reply, which this code treats as a
                // timeout, becomes NoResponse.
                response = transact.ProcessTransactionCompletion(request, Config.TransConfig.SendTransactionCompletionTimeout);
            }
            catch (Exception ex)
            {
                return DeviceResponseType.Error(CommandStatusType.InternalFailure, ex.Message, locale.TransactionError);
            }

            if (response == null)
                return DeviceResponseType.Error(CommandStatusType.NoResponse, "Payment completion timeout", locale.ConnectionTimeoutError);

            Log.Write("FenviLin.PostTransactionCompletion: Server response: " + Environment.NewLine + response.recvdata, Logger.RecordType.Communication);
            Log.Write($"PostTransactionCompletion: Transaction completion posted. " + $"GateId: '{gateId}', Response: '{response.response}', Description: '{response.description}'.", Logger.RecordType.Information);
            return DeviceResponseType.Completed;
        }

        /// <summary>
        /// Voids an already posted sale after completion and marks the reply as failed in every
        /// case, whether the void succeeds, fails or throws. The same serverResponse object is
        /// changed and returned. Its description depends on emvMode and on whether the void's
        /// response code is "0".
        /// </summary>
        private DeviceTransactionReply VoidTransactionAfterCompletion(CardData cardData, HalTransactionData txnData,
            List<Parameter> firstGenAcTags, TransactionCompletionResponse txnCompletionResult, DeviceTransactionReply serverResponse, string emvMode, int? gateId, Locale locale)
        {
            try
            {
                // The first GEN AC tags are combined with the completion's parameters, so the void
                // carries data from both cryptograms.
                var mergedTags = firstGenAcTags.MergeParameters(txnCompletionResult.ToParametersList());
                var voidResult = SubmitVoid(txnData, cardData, mergedTags, emvMode, gateId, locale);
                serverResponse.description = (emvMode == "OfflineChip") ?
                    (voidResult.responsecode == "0" ? locale.PosDeclinedByChip : locale.PosDeclinedByChipReversalFailed) :
                    (voidResult.responsecode == "0" ? locale.PosDeclinedConnectionError : locale.PosDeclinedConnectionErrorReversalFailed);
                Log.Write($"EmvTransactionSequence: Transaction reversal posted. GateId: '{serverResponse.gateid}', Response: '{voidResult.response}', Description: '{voidResult.description}'.", Logger.RecordType.Information);
            }
            catch (Exception ex)
            {
                // An exception here always sets the chip-decline reversal-failed text, even in
                // "TimeoutReversal" mode.
                Log.Write($"EmvTransactionSequence: Declined by Chip. Transaction reversal failed. Transaction GateId: '{serverResponse.gateid}'. Reversal Error: '{ex.Message}'.", Logger.RecordType.Information);
                serverResponse.description = locale.PosDeclinedByChipReversalFailed;
            }
            // These three fields are set after both branches, so the caller always sees a declined
            // reply.
            serverResponse.responsecode = "1";
            serverResponse.response = "Fail";
            serverResponse.approved = "N";
            return serverResponse;
        }

        /// <summary>
        /// Handles one PIN re-entry after the host reports an invalid PIN. It first runs the
        /// device's ReenterEmvPin event, then prompts with wording chosen by pinTryRemainder (above
        /// 1 is normal, otherwise last try) and by whether this AID allows bypass.
        /// </summary>
        private EncryptedPinData ReenterEmvPin(HalTransactionData txnData, CardData cardData, List<Parameter> hostTags, int attemptNumber, int pinTryRemainder)
        {
            var locale = txnData.SelectedLocale;
            var statusUpdate = txnData.StatusUpdate;
            Log.WriteTrace("FenviLin.ReenterEmvPin: The entered PIN is invalid. Reenter.", Logger.RecordType.Trace);
            statusUpdate.Invoke(locale.PosPinInvalid);

            Log.WriteTrace("FenviLin.ReenterEmvPin: OnTransactionEvent. ReenterEmvPin.", Logger.RecordType.Trace);
            var deviceValue = DeviceApi.OnTransactionEvent(TransactionStep.ReenterEmvPin, txnData, cardData);
            if (deviceValue.IsNotCompleted)
            {
                Log.Write($"ReenterEmvPin: Error. PIN reentry failed. {deviceValue}", Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ReenterEmvPin: OnTransactionResult. ReenterEmvPin.", Logger.RecordType.Trace);
                var onTransactionResultResult = DeviceApi.OnTransactionResult(TransactionStep.ReenterEmvPin, deviceValue,
                    GetDeviceErrorMessage(deviceValue.Code, locale), txnData);
                // If reporting the failure succeeded, the original device failure is returned.
                // Otherwise the reporting failure is returned in its place.
                return new EncryptedPinData() { Result = onTransactionResultResult.IsCompleted ? deviceValue : onTransactionResultResult };
            }

            var isPinBypassAllowed = Config.ProcessorConfig.IsPinBypassAllowedForAID(cardData.SelectedAid, true);
            string msg;
            if (pinTryRemainder > 1)
            {
                Log.Write($"ReenterEmvPin: Invalid PIN entered. Try reminder {pinTryRemainder}.", Logger.RecordType.Information);
                statusUpdate.Invoke(locale.PosPinReentry);
                msg = isPinBypassAllowed ? locale.EnterPinCanBypass : locale.EnterPin;
            }else
            {
                Log.Write("ReenterEmvPin: Invalid PIN entered. Last try.", Logger.RecordType.Information);
                statusUpdate.Invoke(locale.PosPinReentryLastTry);
                msg = isPinBypassAllowed ? locale.EnterPinLastCanBypass : locale.EnterPinLast;
            }

            // The attempt number and host tags go to the device with the prompt, and its PIN data,
            // including any UpdatedTags, is returned as is.
            var pinData = DeviceApi.EnterPin(txnData, cardData, attemptNumber, isPinBypassAllowed, msg, locale.EnterPinProcessing, hostTags);
            return pinData;
        }

        /// <summary>
        /// Requests the first GEN AC with the configured required tags. On failure it replaces
        /// Result with a user-facing result chosen by the device's response code, so callers only
        /// need to check Result.
        /// </summary>
        private TransactionInitiationResponse PerformFirstGenAc(HalTransactionData txnData, CardData cardData)
        {
            var txnInitRes = DeviceApi.TransactionInitiation(txnData, cardData, Config.ProcessorConfig.RequiredEmvTags);
            if (txnInitRes.Result.IsCompleted)
            {
                Log.Write($"EmvTransactionSequence: 1st GEN AC successful. CID: '{txnInitRes.CID?.ToHex() ?? "[null]"}', " +
                    $"TSI: '{txnInitRes.TSI?.ToHex() ?? "[null]"}', TVR: '{txnInitRes.TVR?.ToHex() ?? "[null]"}', " +
                    $"PinResult: {txnInitRes.PinResult}, SignatureFlag: {txnInitRes.SignatureFlag}.", Logger.RecordType.Information);
                return txnInitRes;
            }

            var locale = txnData.SelectedLocale;
            Log.Write($"EmvTransactionSequence: Error. 1st GEN AC have failed. Device Response Code: '{txnInitRes.ResponseCode}'. {txnInitRes.Result}", Logger.RecordType.Error);
            switch (txnInitRes.ResponseCode)
            {
                // A card-read timeout is treated as a PIN entry timeout and reported as Cancelled,
                // not Rejected.
                case CardReadResultType.TimedOut: // pin entry timeout
                    txnInitRes.Result = new ResultType(CommandStatusType.Cancelled, locale.PosPinEntryTimeout);
                    break;

                case CardReadResultType.ChipError: // chip card processing error
                    ResultType toneResult;
                    // The error tone plays only when sound on results is enabled. If the tone
                    // command itself fails, its failure replaces the chip-error result.
                    txnInitRes.Result =
                        Config.TransConfig.IsSoundOnTransactionResult && !(toneResult = DeviceApi.SoundTone(ToneType.Error)).IsCompleted
                            ? toneResult
                            : new ResultType(CommandStatusType.Rejected, locale.PosChipError);
                    break;

                default:
                    txnInitRes.Result = new ResultType(CommandStatusType.Rejected, locale.TransactionError);
                    break;
            }
            return txnInitRes;
        }

        /// <summary>
        /// Runs the swiped, keyed or contactless MSD flow and then reports the result to the
        /// device. Host tags are passed only for contactless MSD with a non-empty response list. A
        /// PIN is required when the total exceeds the CVM limit. Without an AID, the limit is
        /// looked up by the first six PAN digits, or is 0.0 when the PAN is null or shorter, so any
        /// positive amount needs a PIN. With an AID, the contactless MSD limit for that AID is
        /// used. The test is strict: an amount of 25.00 against a limit of 25.00 needs no PIN.
        /// </summary>
        private SequenceResponse MsrKeyedTransactionSequence(HalTransactionData txnData, CardData cardData)
        {
            var cardType = cardData.DetectedCardType;
            var statusUpdate = txnData.StatusUpdate;
            var hostTags = (cardData.PosEntryMode == CardEntryMode.ContactlessMsd && cardData.CardEntryData.ResponseList != null && cardData.CardEntryData.ResponseList.Count > 0) ? cardData.CardEntryData.ResponseList : null;
            var isPinRequired = txnData.TotalAmount > (string.IsNullOrEmpty(cardData.SelectedAid) ?
                (cardData.Pan != null && cardData.Pan.Length >= 6 ? Config.ProcessorConfig.GetCvmLimitByBin(cardData.Pan.Substring(0, 6)) : 0.0M) :
                Config.ProcessorConfig.GetCtlsMsdCvmLimitByAid(cardData.SelectedAid));

            // Only cards detected as Debit take the debit path. Every other card type takes the
            // non-debit path.
            var response = (cardType == CardType.Debit) ?
                MsrKeyedTransactionDebitSequence(txnData, cardData, hostTags, isPinRequired, statusUpdate) :
                MsrKeyedTransactionNonDebitSequence(txnData, cardData, hostTags, isPinRequired, statusUpdate);

            // A failed sequence is returned as is, without sending a result to the device.
            if (response.Result.IsNotCompleted) return response;

            var statusMessages = GetStatusMessages(response.TransactionResult, txnData.SelectedLocale);
            statusUpdate.Invoke(statusMessages.Pos);
            var onDeviceResultAsync = DeviceApi.ProcessTransactionResult(txnData, cardData, response.TransactionResult, statusMessages.Device, false,
                response.DeviceTransactionReply, response.HostTags);
            var onDeviceResult = onDeviceResultAsync;

            // If the device fails to show the result, an Error response replaces the sequence's
            // response. Only GateId is kept, and the host reply and tags are dropped.
            return onDeviceResult.IsCompleted ? response : new SequenceResponse
            {
                Result = onDeviceResult,
                TransactionResult = TransactionResult.Error,
                SignatureStatus = SignatureStatus.NotNeeded,
                GateId = response.GateId,
                DeviceMessage = GetDeviceErrorMessage(onDeviceResult.Code, txnData.SelectedLocale),
            };
        }
    }
}
