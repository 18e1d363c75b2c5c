/*
 * Runs the host authorization step for swiped or keyed card sales and for contactless or
 * quick-chip sales, then works out whether a signature is needed. Each sequence may first capture
 * an encrypted PIN through DeviceApi.EnterPin. It then turns off cancellation, starts the
 * asynchronous SubmitTransaction event and sends the request through SubmitTransaction. A gate id
 * is kept only for an approved reply on one of five transaction types, and reply codes "98" and
 * "99" become internal failures. The sequence then blocks on the event task before building its
 * result. The debit and contactless paths repeat PIN entry and submission while the host reports
 * InvalidPin, counting tries down from Config.TransConfig.OnlinePinTryCount and turning
 * cancellation back on between tries. Exceptions caught around submission, device steps that do
 * not complete, and codes "98"/"99" come back as a SequenceResponse with TransactionResult.Error
 * and SignatureStatus.NotNeeded.
 */
using NorlaZa;
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework;
using DeviceFramework.Data;
using DeviceFramework.CommonTypes;

namespace FenviLin
{
    /// <summary>
    /// Provides the basic services that are inherited by other device vendors, such as Ingenico, ID Tech etc
    /// </summary>
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Submits a swiped or keyed sale that takes no PIN and decides whether a signature is
        /// needed. Every early exit returns an Error result with SignatureStatus.NotNeeded, so
        /// callers never prompt for a signature after a failure.
        /// </summary>
        private SequenceResponse MsrKeyedTransactionNonDebitSequence(HalTransactionData txnData, CardData cardData, List<Parameter> deviceTags, bool isTotalExceedCvmLimit, CallbackAsTask<string> statusUpdate)
        {
            // The locale comes from the card data and supplies every status line and device
            // message in this sequence.
            var locale = cardData.SelectedLocale;
            // Cancellation is turned off before the event and host call start, and this method has
            // no matching EnableTransactionCancellation call on any path.
            DisableTransactionCancellation(nameof(MsrKeyedTransactionNonDebitSequence), locale);
            // The event task runs while the host submission proceeds. Its result is read only
            // after the reply has been handled, and reading eventTask.Result blocks until it
            // finishes.
            var eventTask = DeviceApi.OnTransactionEventAsync(TransactionStep.SubmitTransaction, txnData, cardData);

            // gateId is set only when the type is sale, auth, credit, offline or offlineauth,
            // responsecode is "0" and gateid parses as an int. For example, a "refund" reply or
            // gateid "A12" leaves it null. It is declared outside the try so the catch block can
            // report an id captured before a later step threw.
            int? gateId = null;
            // These are declared before the try so the signature decision and final response can
            // use them after it. Every path that reaches the end has assigned them.
            DeviceTransactionReply transReply;
            List<Parameter> hostTags;
            TransactionResult transactionResult;
            SignatureStatus signatureStatus;
            try
            {
                // Submit transaction to authorize.
                statusUpdate.Invoke(locale.PosProcessing);

                // A CVM is filled in only for a contactless MSD read that has none yet. Under the
                // CVM limit it is always NoCvm, whatever the card type. Over the limit, Credit
                // gets Signature, Debit gets PinOnlineEnciphered, and any other detected type gets
                // NoCvm.
                if (cardData.PosEntryMode == CardEntryMode.ContactlessMsd && cardData.CardEntryData.SelectedCvm == null)
                {
                    // If SelectedCvm is not yet assigned, assign it.
                    if (!isTotalExceedCvmLimit)
                    {
                        // No signature required.
                        cardData.CardEntryData.SelectedCvm = CvmMethodType.NoCvm;
                    }
                    else if (cardData.DetectedCardType == CardType.Credit)
                    {
                        // Signature required by device/accept.
                        cardData.CardEntryData.SelectedCvm = CvmMethodType.Signature;
                    }
                    else if (cardData.DetectedCardType == CardType.Debit)
                    {
                        // Need online enciphered PIN entry.
                        cardData.CardEntryData.SelectedCvm = CvmMethodType.PinOnlineEnciphered;
                    }
                    else
                    {
                        // Other card types, such as gift cards. Default to no CVM.
                        cardData.CardEntryData.SelectedCvm = CvmMethodType.NoCvm;
                    }
                }

                // Submit the transaction to Accept.
                transReply = this.SubmitTransaction(txnData, txnData.Request, deviceTags, null, cardData, out hostTags, out transactionResult);
                // Keep the gate id of an authorized transaction.
                if ((txnData.TransactionType == "sale" || txnData.TransactionType == "auth" || txnData.TransactionType == "credit" || txnData.TransactionType == "offline" || txnData.TransactionType == "offlineauth")
                    && transReply.responsecode == "0" && int.TryParse(transReply.gateid, out int gid))
                    gateId = gid;
                else
                    gateId = null;

                // The raw gateid string is logged even when it did not parse or did not qualify,
                // so the log can show an id while the returned GateId is null.
                Log.Write($"{nameof(MsrKeyedTransactionNonDebitSequence)}: Credit transaction posted, gateId: {transReply.gateid}, Response: '{transReply.response}', Description: '{transReply.description}'.", Logger.RecordType.Information);
                // Process the reply on the transaction.
                switch (transReply.responsecode)
                {
                    // Code "98" ends the sequence with an InternalFailure about datakeys. The
                    // reply and gate id are dropped, and the method returns without reading the
                    // event task's result.
                    case ("98"):
                        {
                            var seqResponse = new SequenceResponse
                            {
                                Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured with datakeys" },
                                TransactionResult = TransactionResult.Error,
                                SignatureStatus = SignatureStatus.NotNeeded,
                                DeviceMessage = locale.TransactionError
                            };
                            return seqResponse;
                        }
                    // Code "99" is handled the same way with an encryption message. Every other
                    // response code falls through to the signature decision.
                    case ("99"):
                        {
                            var seqResponse = new SequenceResponse
                            {
                                Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured for encryption" },
                                TransactionResult = TransactionResult.Error,
                                SignatureStatus = SignatureStatus.NotNeeded,
                                DeviceMessage = locale.TransactionError
                            };
                            return seqResponse;
                        }
                }
                // A signature is considered only when response is exactly "Success", the card was
                // detected as Credit and the total exceeds the CVM limit. A Debit card over the
                // limit, or a credit reply other than "Success", takes the NotNeeded branch.
                if (transReply.response == "Success" && cardData.DetectedCardType == CardType.Credit && isTotalExceedCvmLimit)
                {
                    // Check if signature capture is enabled.
                    if (txnData.IsSignatureEnabled)
                    {
                        // Signature is needed.
                        Log.Write($"{nameof(MsrKeyedTransactionNonDebitSequence)}: Signature is needed. CVM limit exceeded.", Logger.RecordType.Information);
                        // Needed tells the caller to capture a signature once this sequence has
                        // completed.
                        signatureStatus = SignatureStatus.Needed;
                    }
                    else
                    {
                        // Signature is needed but not captured.
                        Log.Write($"{nameof(MsrKeyedTransactionNonDebitSequence)}: Signature is needed. Signature capture is not supported, capture will be skipped. CVM limit exceeded.", Logger.RecordType.Information);
                        // NotSupported means a signature is required but IsSignatureEnabled is
                        // false, so the caller skips capture rather than prompting.
                        signatureStatus = SignatureStatus.NotSupported;
                    }
                }
                else
                {
                    // This branch also covers replies over the CVM limit that are not "Success" or
                    // are not Credit, so the logged flag can read True here.
                    Log.Write($"{nameof(MsrKeyedTransactionNonDebitSequence)}: Signature not needed. CVM limit exceeded: {isTotalExceedCvmLimit}.", Logger.RecordType.Information);
                    // Signature not needed.
                    signatureStatus = SignatureStatus.NotNeeded;
                }
                // This path never sends PIN data, so the reply is always marked as not a PIN
                // debit.
                transReply.pindebit = "No";
            }
            catch (Exception ex)
            {
                // An exception from the status callback, SubmitTransaction or the reply handling
                // becomes an InternalFailure carrying the exception message. It includes gateId
                // only if that was already assigned.
                return new SequenceResponse
                {
                    Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = ex.Message },
                    DeviceMessage = locale.TransactionError,
                    TransactionResult = TransactionResult.Error,
                    SignatureStatus = SignatureStatus.NotNeeded,
                    GateId = gateId
                };
            }

            ResultType eventResult;
            // Blocks on the event task. A result that did not complete overrides even a successful
            // host reply, and the response then carries neither the reply nor the gate id.
            if ((eventResult = eventTask.Result).IsNotCompleted)
            {
                return new SequenceResponse
                {
                    Result = eventResult,
                    TransactionResult = TransactionResult.Error,
                    SignatureStatus = SignatureStatus.NotNeeded,
                    DeviceMessage = GetDeviceErrorMessage(eventResult.Code, locale)
                };
            }
            // Completed is returned for any host outcome that reached this point, including
            // declines; the host's verdict travels in TransactionResult from SubmitTransaction.
            return new SequenceResponse
            {
                Result = ResultType.Completed,
                DeviceTransactionReply = transReply,
                SignatureStatus = signatureStatus,
                GateId = gateId,
                TransactionResult = transactionResult
            };
        }

        /// <summary>
        /// Submits a swiped or keyed debit sale. An online PIN is prompted when the total exceeds
        /// the CVM limit or the processor requires a PIN for MSR debit. PIN entry and submission
        /// repeat while the host answers InvalidPin and tries remain.
        /// </summary>
        private SequenceResponse MsrKeyedTransactionDebitSequence(HalTransactionData txnData, CardData cardData, List<Parameter> deviceTags, bool isTotalExceedCvmLimit, CallbackAsTask<string> statusUpdate)
        {
            var locale = cardData.SelectedLocale;
            // OnlinePinTryCount sets how many invalid PINs are tolerated. The same counter is
            // passed as the remaining-tries value that picks the PIN prompt.
            var pinCcv = Config.TransConfig;
            // Get PIN Try Count form config.
            int maxAttempts = pinCcv.OnlinePinTryCount;

            // The PIN-entry status is shown once before the loop. Later tries set their status at
            // the bottom of the loop instead.
            statusUpdate.Invoke(locale.PosPinEntry);
            // attemptNumber starts at 0 and is post-incremented for each PIN prompt, so EnterPin
            // sees 0, 1, 2 and so on.
            int attemptNumber = 0;
            // The loop only ends by returning: on any result other than InvalidPin, when tries run
            // out, or on an error.
            while (true)
            {
                // The gate id is reset on every try so an id from an earlier rejected PIN is never
                // reported for the current one.
                int? gateId = null;
                // For Debit card, get the PIN bypass and pinData from device.
                EncryptedPinData pinData = null;
                // Both branches below assign signatureStatus before it is used in the completed
                // response.
                SignatureStatus signatureStatus;
                // When neither condition holds, pinData stays null and the debit is submitted
                // without a PIN, which marks pindebit "No".
                if (isTotalExceedCvmLimit || Config.ProcessorConfig.IsMsrDebitRequirePin)
                {
                    // For Debit, get the PIN entry data from device.
                    pinData = AcceptDebitPinGetSignatureStatus(txnData, cardData, attemptNumber++, maxAttempts, out signatureStatus);
                    // PIN failures come back as a non-null EncryptedPinData whose Result did not
                    // complete: a null device reply, a timeout or a device error. That makes this
                    // single check enough.
                    if (pinData.Result.IsNotCompleted)
                    {
                        return new SequenceResponse
                        {
                            Result = pinData.Result,
                            TransactionResult = TransactionResult.Error,
                            SignatureStatus = SignatureStatus.NotNeeded,
                            DeviceMessage = GetDeviceErrorMessage(pinData.Result.Code, locale)
                        };
                    }
                }
                else
                {
                    // No PIN is taken in this branch, so no signature is asked for either,
                    // whatever the card or total.
                    signatureStatus = SignatureStatus.NotNeeded;
                    Log.Write($"{nameof(MsrKeyedTransactionDebitSequence)}: The total does not exceed CVM limit. Signature not needed.", Logger.RecordType.Information);
                }

                // Cancellation is turned off only after PIN entry, so the user can still cancel
                // while at the PIN prompt.
                DisableTransactionCancellation(nameof(MsrKeyedTransactionDebitSequence), locale);
                // A fresh SubmitTransaction event is raised on each try, before that try's host
                // call.
                var eventTask = DeviceApi.OnTransactionEventAsync(TransactionStep.SubmitTransaction, txnData, cardData);

                // Submit transaction to authorize.
                TransactionResult transactionResult;
                DeviceTransactionReply transReply;
                List<Parameter> hostTags;
                try
                {
                    statusUpdate.Invoke(locale.PosProcessing);
                    // pinData may be null here when no PIN was required, and the device tags go to
                    // the host unchanged.
                    transReply = this.SubmitTransaction(txnData, txnData.Request, deviceTags, pinData, cardData, out hostTags, out transactionResult);
                    // pindebit is "Yes" whenever PIN data exists, including a bypassed PIN, since
                    // only null is checked.
                    transReply.pindebit = pinData != null ? "Yes" : "No";
                    // This uses the same gate id rule as the non-debit path: an approved reply on
                    // the five listed types with a numeric gateid.
                    if ((txnData.TransactionType == "sale" || txnData.TransactionType == "auth" || txnData.TransactionType == "credit" || txnData.TransactionType == "offline" || txnData.TransactionType == "offlineauth")
                        && transReply.responsecode == "0" && int.TryParse(transReply.gateid, out int gid))
                        gateId = gid;
                    else
                        gateId = null;

                    // This logs the reply of the current try, so with retries each submission
                    // appears in the log.
                    Log.Write($"{nameof(MsrKeyedTransactionDebitSequence)}: Debit transaction posted, gateId: {transReply.gateid}, Response: '{transReply.response}', Description: '{transReply.description}'.", Logger.RecordType.Information);
                    // Process the reply on the transaction.
                    switch (transReply.responsecode)
                    {
                        // Code "98" aborts the loop at once with an InternalFailure about
                        // datakeys, so no further PIN tries follow.
                        case ("98"):
                            {
                                var seqResponse = new SequenceResponse
                                {
                                    Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured with datakeys" },
                                    TransactionResult = TransactionResult.Error,
                                    SignatureStatus = SignatureStatus.NotNeeded,
                                    DeviceMessage = locale.TransactionError
                                };
                                return seqResponse;
                            }
                        // Code "99" aborts the same way with an encryption message.
                        case ("99"):
                            {
                                var seqResponse = new SequenceResponse
                                {
                                    Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured for encryption" },
                                    TransactionResult = TransactionResult.Error,
                                    SignatureStatus = SignatureStatus.NotNeeded,
                                    DeviceMessage = locale.TransactionError
                                };
                                return seqResponse;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // An exception on any try ends the whole loop. The response carries the gate
                    // id of that try if it was already set.
                    return new SequenceResponse
                    {
                        Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = ex.Message },
                        DeviceMessage = locale.TransactionError,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        GateId = gateId
                    };
                }

                ResultType eventResult;
                // Blocks on this try's event task before the result is looked at. If the event did
                // not complete, it wins over the host outcome.
                if ((eventResult = eventTask.Result).IsNotCompleted)
                {
                    return new SequenceResponse
                    {
                        Result = eventResult,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        DeviceMessage = GetDeviceErrorMessage(eventResult.Code, locale)
                    };
                }

                // Any result other than InvalidPin ends the loop, declines included, and carries
                // the signature status from PIN entry.
                if (transactionResult != TransactionResult.InvalidPin)
                {
                    return new SequenceResponse
                    {
                        Result = ResultType.Completed,
                        DeviceTransactionReply = transReply,
                        SignatureStatus = signatureStatus,
                        GateId = gateId,
                        TransactionResult = transactionResult
                    };
                }

                // Cancellation is turned back on so the user can cancel during the re-prompt or
                // after the final rejection.
                EnableTransactionCancellation(nameof(MsrKeyedTransactionDebitSequence));
                // maxAttempts counts down once per invalid PIN. With a value of 3, the first and
                // second invalid PINs leave 2 and then 1 tries, and the third is rejected here. A
                // configured value of 0 or 1 rejects on the first invalid PIN.
                if (maxAttempts <= 1)
                {
                    // Last attempt with invalid PIN. Issue a POST and decline.
                    Log.Write($"{nameof(MsrKeyedTransactionDebitSequence)}: Invalid PIN entered. No more tries.", Logger.RecordType.Information);
                    // The rejection keeps the host reply, the gate id and the InvalidPin
                    // TransactionResult, so the caller still sees what the host returned.
                    return new SequenceResponse
                    {
                        Result = new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosPinInvalid },
                        DeviceMessage = locale.InvalidPinDecline,
                        DeviceTransactionReply = transReply,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        GateId = gateId,
                        TransactionResult = transactionResult
                    };
                }

                // More chances to enter PIN. Display some messages.
                maxAttempts--;
                // The logged number is the count left after this decrement.
                Log.Write($"{nameof(MsrKeyedTransactionDebitSequence)}: Invalid PIN entered. Try reminder {maxAttempts}.", Logger.RecordType.Information);

                // The invalid-PIN outcome is reported to the device with the InvalidPin message
                // before re-prompting. If that step does not complete, the sequence ends with an
                // error.
                if ((eventResult = DeviceApi.ProcessTransactionResult(txnData, cardData, transactionResult, locale.InvalidPin, false, transReply, hostTags)).IsNotCompleted)
                {
                    return new SequenceResponse
                    {
                        Result = eventResult,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        GateId = gateId,
                        DeviceMessage = GetDeviceErrorMessage(eventResult.Code, locale)
                    };
                }

                // The last-try message is shown when exactly one try remains, which matches the
                // last-PIN prompt chosen in AcceptDebitPinGetSignatureStatus.
                statusUpdate.Invoke(maxAttempts == 1 ? locale.PosPinReentryLastTry : locale.PosPinReentry);
            }
        }

        /// <summary>
        /// Prompts for an MSR debit PIN and derives the signature status from whether it was
        /// bypassed. On failure, the out status is NotNeeded and the returned object's Result did
        /// not complete.
        /// </summary>
        private EncryptedPinData AcceptDebitPinGetSignatureStatus(HalTransactionData txnData, CardData cardData, int attemptNumber, int pinTryRemainder, out SignatureStatus signatureStatus)
        {
            // The locale here comes from the transaction data, not the card data used by the
            // calling sequence.
            var locale = txnData.SelectedLocale;
            bool allowPinBypass = Config.ProcessorConfig.IsPinBypassAllowedForMsr;
            // Four prompts are possible. For example, bypass allowed with one try left gives
            // EnterPinLastCanBypass, and bypass not allowed with three left gives EnterPin.
            string prompt = pinTryRemainder != 1 ?
                    allowPinBypass ? locale.EnterPinCanBypass : locale.EnterPin :
                    allowPinBypass ? locale.EnterPinLastCanBypass : locale.EnterPinLast;

            // The processing message shown after entry is EnterPinProcessing, and the last
            // argument is passed as null.
            var pinData = DeviceApi.EnterPin(txnData, cardData, attemptNumber, allowPinBypass, prompt, locale.EnterPinProcessing, null);
            // A null reply is turned into an InternalFailure so callers can always check Result
            // without a null test.
            if (pinData == null)
            {
                signatureStatus = SignatureStatus.NotNeeded;
                return new EncryptedPinData { Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = locale.PosTransactionError } };
            }
            // A NoResponse failure is given the PinEntryTimeout message, while other device
            // failures pass through unchanged.
            if (pinData.Result.IsNotCompleted)
            {
                signatureStatus = SignatureStatus.NotNeeded;
                return new EncryptedPinData
                {
                    Result = pinData.Result.Code != CommandStatusType.NoResponse ?
                        pinData.Result :
                        new ResultType { Code = CommandStatusType.NoResponse, Message = locale.PinEntryTimeout }
                };
            }

            // Config is checked again here, so a bypass flag reported while bypass is disallowed
            // is treated as a captured PIN and needs no signature.
            if (pinData.IsPinBypassed && Config.ProcessorConfig.IsPinBypassAllowedForMsr)
            {
                // Need manual signature and mailing.
                Log.Write($"{nameof(MsrKeyedTransactionSequence)}: PIN bypassed on Debit. Signature is needed.", Logger.RecordType.Information);
                signatureStatus = SignatureStatus.Needed;
            }
            else
            {
                // PIN is entered, no signature needed.
                Log.Write($"{nameof(MsrKeyedTransactionSequence)}: PIN captured. Signature not needed.", Logger.RecordType.Information);
                signatureStatus = SignatureStatus.NotNeeded;
            }

            // The device's own reply is returned with its completed Result, so the caller submits
            // it as-is.
            return pinData;
        }


        /// <summary>
        /// Authorizes a contactless or quick-chip transaction from the card's EMV response tags. It
        /// resolves the CID and CVM, captures a PIN when needed or after an invalid PIN, and
        /// submits, retrying while the host returns InvalidPin. It then decides the signature
        /// status and posts the outcome to the device.
        /// </summary>
        private SequenceResponse CtlsOrQuickChipTransactionSequence(HalTransactionData txnData, CardData cardData)
        {
            var locale = cardData.SelectedLocale;
            // These response tags are sent to the host with each submission and are later searched
            // for the DF6F tag during the signature decision.
            var respDataTagList = cardData.CardEntryData.ResponseList;
            // Starting as Undefined means the first pass prompts for a PIN only through the
            // capturePin condition. Later passes also prompt because an InvalidPin result was
            // returned.
            var transResult = TransactionResult.Undefined;
            // Status updates here come from the transaction data rather than a parameter, unlike
            // the MSR sequences.
            var statusUpdate = txnData.StatusUpdate;

            // Get the TransCond from the tags.
            var cidReturn = GetCidFromTags(cardData);
            // The CID is used only when the tag lookup completed. Otherwise null is passed to CVM
            // selection rather than ending the sequence.
            CID cid = cidReturn.Item1.IsCompleted ? cidReturn.Item2 : null;
            // The common-debit flag shapes CVM selection, the PIN bypass prompt and the final
            // signature rules.
            bool isCommonDebit = Config.TransConfig.IsCommonDebitAID(cardData.SelectedAid);
            var selectedCvmReturn = GetCtlsOrQcSelectedCvm(txnData, cardData, cid, isCommonDebit);
            // A CVM selection failure ends the sequence before any PIN prompt or host call.
            if (selectedCvmReturn.Result.IsNotCompleted)
            {
                return new SequenceResponse
                {
                    Result = selectedCvmReturn.Result,
                    TransactionResult = TransactionResult.Error,
                    SignatureStatus = SignatureStatus.NotNeeded,
                    DeviceMessage = GetDeviceErrorMessage(selectedCvmReturn.Result.Code, locale)
                };
            }
            // These two values come from CVM selection and are fixed for the whole retry loop.
            bool capturePin = selectedCvmReturn.CapturePin;
            var signatureStatus = selectedCvmReturn.SignatureStatus;

            // They are declared outside the loop so error responses built inside it, and the final
            // response, can include the latest tags and gate id.
            List<Parameter> hostTags = null;
            int? gateId = null;

            // Keep retrying if invalid PIN and more tries left.
            bool emvBypassed = false;
            int attemptNumber = 0;
            // pinTryCount counts down once per invalid PIN and is passed to the PIN prompt as the
            // remaining tries.
            int pinTryCount = Config.TransConfig.OnlinePinTryCount;
            EncryptedPinData pinData;
            DeviceTransactionReply transReply;
            // The loop is left by break once a host result is anything but InvalidPin. Every other
            // exit is a return.
            while (true)
            {
                // pinData is cleared each pass, so a pass without a prompt submits no PIN. On the
                // first pass a quick-chip card is not prompted even when capturePin is set. It is
                // prompted only after the host returns InvalidPin.
                pinData = null;
                // Prompt for PIN if necessary. For quick chip, we have a chance to prompt
                // the caller regardless of whether or not the device sends as a PIN callback.
                if ((capturePin && !cardData.CardEntryData.IsQuickChip) || transResult == TransactionResult.InvalidPin)
                {
                    // Before the first PIN captured outside the EMV flow, the device's EMV
                    // transaction is completed with amount 0.00 and the current result, which is
                    // still Undefined on the first pass. emvBypassed makes this happen once across
                    // all retries.
                    if (selectedCvmReturn.CapturePinOutsideEmvFlow && !emvBypassed)
                    {
                        // This is the first time we capture a PIN for CTLS or Quick Chip.
                        var completeResponse = DeviceApi.TransactionCompletion(txnData, cardData, transResult, 0.00M, null);
                        // A failed completion returns its TransactionCompletionResponse so the
                        // caller can inspect what the device reported.
                        if (completeResponse.Result.IsNotCompleted)
                        {
                            Log.Write($"{nameof(CtlsOrQuickChipTransactionSequence)}: Failed to finish the transaction. " + completeResponse.Result, Logger.RecordType.Error);
                            if (completeResponse.Result.IsNotCompleted)
                            {
                                // Device error - stop the sequence and return failure.
                                return new SequenceResponse
                                {
                                    Result = completeResponse.Result,
                                    TransactionResult = TransactionResult.Error,
                                    SignatureStatus = SignatureStatus.NotNeeded,
                                    GateId = gateId,
                                    TransactionCompletionResponse = completeResponse,
                                    DeviceMessage = GetDeviceErrorMessage(completeResponse.Result.Code, locale)
                                };
                            }
                        }

                        // The flag is set only after a completed completion call, so a failure
                        // never marks the EMV flow as bypassed.
                        emvBypassed = true;
                    }

                    // attemptNumber is post-incremented, so prompts see 0, 1, 2, and pinTryCount
                    // picks the last-try prompt when it is 1.
                    pinData = AcceptCtlsOrQcPin(cardData, txnData, statusUpdate, locale, isCommonDebit, attemptNumber++, pinTryCount);
                    // Timeouts, device errors and null replies all arrive here as a Result that
                    // did not complete.
                    if (pinData.Result.IsNotCompleted)
                    {
                        return new SequenceResponse
                        {
                            Result = pinData.Result,
                            TransactionResult = TransactionResult.Error,
                            SignatureStatus = SignatureStatus.NotNeeded,
                            DeviceMessage = GetDeviceErrorMessage(pinData.Result.Code, locale)
                        };
                    }
                }

                // A new SubmitTransaction event is started for each pass, before that pass's host
                // call.
                var eventTask = DeviceApi.OnTransactionEventAsync(TransactionStep.SubmitTransaction, txnData, cardData);
                try
                {
                    statusUpdate.Invoke(locale.PosProcessing);

                    // Cancellation is turned off only after any PIN prompt and just before the
                    // host call.
                    DisableTransactionCancellation(nameof(CtlsOrQuickChipTransactionSequence), locale);
                    // The out transResult replaces the previous value and drives both the loop
                    // exit and the next pass's PIN prompt.
                    transReply = SubmitTransaction(txnData, txnData.Request, respDataTagList, pinData, cardData, out hostTags, out transResult);
                    // Only a Debit card with PIN data is marked "Yes"; a credit card with a PIN is
                    // still "No".
                    transReply.pindebit = cardData.DetectedCardType == CardType.Debit && pinData != null ? "Yes" : "No";
                    // This uses the same gate id rule as the MSR paths: an approved reply on sale,
                    // auth, credit, offline or offlineauth with a numeric gateid.
                    if ((txnData.TransactionType == "sale" || txnData.TransactionType == "auth" || txnData.TransactionType == "credit" || txnData.TransactionType == "offline" || txnData.TransactionType == "offlineauth")
                        && transReply.responsecode == "0" && int.TryParse(transReply.gateid, out int gid))
                        gateId = gid;
                    else
                        gateId = null;

                    Log.Write($"{nameof(CtlsOrQuickChipTransactionSequence)}: Transaction posted, gateId: {transReply.gateid}, Response: '{transReply.response}', Description: '{transReply.description}'.", Logger.RecordType.Information);
                    // Process the reply on the transaction.
                    switch (transReply.responsecode)
                    {
                        // Code "98" ends the sequence at once with an InternalFailure about
                        // datakeys, skipping the device post.
                        case ("98"):
                            {
                                var seqResponse = new SequenceResponse
                                {
                                    Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured with datakeys" },
                                    TransactionResult = TransactionResult.Error,
                                    SignatureStatus = SignatureStatus.NotNeeded,
                                    DeviceMessage = locale.TransactionError
                                };
                                return seqResponse;
                            }
                        // Code "99" ends the sequence the same way with an encryption message.
                        case ("99"):
                            {
                                var seqResponse = new SequenceResponse
                                {
                                    Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Device not configured for encryption" },
                                    TransactionResult = TransactionResult.Error,
                                    SignatureStatus = SignatureStatus.NotNeeded,
                                    DeviceMessage = locale.TransactionError
                                };
                                return seqResponse;
                            }
                    }
                }
                catch (Exception exe)
                {
                    // The exception response also reports whether the EMV flow was bypassed for
                    // PIN capture, along with any host tags already held.
                    return new SequenceResponse
                    {
                        Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = exe.Message },
                        DeviceMessage = locale.TransactionError,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        EmvFlowBypassedToCapturePin = selectedCvmReturn.CapturePinOutsideEmvFlow,
                        GateId = gateId,
                        HostTags = hostTags
                    };
                }

                ResultType result;
                // Blocks on this pass's event task. A result that did not complete ends the
                // sequence even after a good host reply.
                if ((result = eventTask.Result).IsNotCompleted)
                {
                    return new SequenceResponse
                    {
                        Result = result,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        DeviceMessage = GetDeviceErrorMessage(result.Code, locale),
                        HostTags = hostTags
                    };
                }

                if (transResult != TransactionResult.InvalidPin)
                {
                    // No retry required if PIN is VALID or has FAILED.
                    break;
                }

                // The invalid-PIN status is shown before deciding whether another try is allowed.
                statusUpdate.Invoke(locale.PosPinInvalid);
                // Enable cancel so user can cancel out.
                EnableTransactionCancellation(nameof(CtlsOrQuickChipTransactionSequence));
                // IsInvalidPinRequiresCardEntry ends the sequence on the first invalid PIN
                // whatever tries remain. Otherwise, with pinTryCount 3, the counter drops to 2 and
                // then 1, and the third invalid PIN is rejected here.
                if (pinTryCount <= 1 || Config.DeviceConfig.IsInvalidPinRequiresCardEntry)
                {
                    // Last attempt with invalid PIN. Issue a POST and decline.
                    Log.Write($"{nameof(CtlsOrQuickChipTransactionSequence)}: Invalid PIN entered. No more tries.", Logger.RecordType.Information);
                    // The rejection keeps the host reply, tags, gate id and the InvalidPin result,
                    // and skips the device post at the end.
                    return new SequenceResponse
                    {
                        Result = new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosDeclinedInvalidPin },
                        DeviceMessage = locale.InvalidPinDecline,
                        DeviceTransactionReply = transReply,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        EmvFlowBypassedToCapturePin = selectedCvmReturn.CapturePinOutsideEmvFlow,
                        GateId = gateId,
                        HostTags = hostTags,
                        TransactionResult = transResult
                    };
                }

                // More chances to enter PIN. Display some messages.
                pinTryCount--;
                // The logged number is the count left after this decrement.
                Log.Write($"{nameof(CtlsOrQuickChipTransactionSequence)}: Invalid PIN entered. Try reminder {pinTryCount}.", Logger.RecordType.Information);
                Log.WriteTrace($"{nameof(FenviLin)}.{nameof(CtlsOrQuickChipTransactionSequence)}: OnTransactionEvent. Step {TransactionStep.InvalidPin}.", Logger.RecordType.Trace);
                // The InvalidPin step is reported to the device before the loop re-prompts. The
                // next pass prompts because transResult is InvalidPin.
                if ((result = DeviceApi.OnTransactionEvent(TransactionStep.InvalidPin, txnData, cardData)).IsNotCompleted)
                {
                    return new SequenceResponse
                    {
                        Result = result,
                        TransactionResult = TransactionResult.Error,
                        SignatureStatus = SignatureStatus.NotNeeded,
                        GateId = gateId,
                        DeviceMessage = GetDeviceErrorMessage(result.Code, locale),
                        HostTags = hostTags
                    };
                }
            }

            // tagPin is the CVMType value from DF6F, or empty when absent. The value "1E" is one
            // of the triggers for a signature below.
            var tagPin = GetSelectedCvmMethod(respDataTagList);
            // A bypass counts only on a common debit AID with a returned PIN reply. The signature
            // is required only for an approved result with no PIN captured outside the EMV flow,
            // and one of: a Needed status from CVM selection, tagPin "1E" unless common debit
            // ignores the selected CVM, or a bypassed common debit configured to fall back to
            // signature. It is then Needed, or NotSupported if signature capture is disabled.
            bool isBypassedCommonDebit = (pinData != null && pinData.IsPinBypassed) && isCommonDebit;
            // Check if signature is needed.
            var signReq = Emv.IsApproved(transResult) &&
                         (signatureStatus == SignatureStatus.Needed ||
                         (tagPin == "1E" && !(isCommonDebit && Config.ProcessorConfig.IsCommonDebitIgnoreSelectedCvm)) ||
                         (isBypassedCommonDebit && Config.ProcessorConfig.IsCommonDebitPinBypassToSignature)) &&
                          !selectedCvmReturn.CapturePinOutsideEmvFlow ?
                          txnData.IsSignatureEnabled ? SignatureStatus.Needed : SignatureStatus.NotSupported : // Device needs signature but is unable to capture (no signature pad, for example).
                          SignatureStatus.NotNeeded;
            
            // This logs every input to the signature decision so an unexpected Needed or NotNeeded
            // can be traced from the log alone.
            Log.Write($"{nameof(CtlsOrQuickChipTransactionSequence)}: Signature required status: {signReq}, Transaction result: {transResult}, Selected CVM signature: {signatureStatus}, DF6F type: {tagPin}, Is PIN bypassed on Common Debit: {isBypassedCommonDebit}, Common Debit bypass requires signature: {Config.ProcessorConfig.IsCommonDebitPinBypassToSignature}.", Logger.RecordType.Information);
            // The response is built before the device post so the status messages can be chosen
            // from its TransactionResult.
            var response = new SequenceResponse
            {
                Result = ResultType.Completed,
                DeviceTransactionReply = transReply,
                SignatureStatus = signReq,
                GateId = gateId,
                TransactionResult = transResult,
                EmvFlowBypassedToCapturePin = selectedCvmReturn.CapturePinOutsideEmvFlow,
                HostTags = hostTags
            };

            // Post appropriate message.
            var localizedMessages = GetStatusMessages(response.TransactionResult, locale);
            // The POS text goes to the status callback, and the device text is passed to the
            // device post next.
            statusUpdate.Invoke(localizedMessages.Pos);
            // The post also tells the device whether the EMV flow was bypassed, and passes the
            // host reply and tags.
            var postResult = DeviceApi.ProcessTransactionResult(txnData, cardData, response.TransactionResult, localizedMessages.Device, selectedCvmReturn.CapturePinOutsideEmvFlow, response.DeviceTransactionReply, hostTags);
            // A post that did not complete replaces the result with an Error response, but keeps
            // the gate id so an authorized transaction can still be traced.
            return postResult.IsCompleted ?
                response:
                new SequenceResponse
                {
                    Result = postResult,
                    TransactionResult = TransactionResult.Error,
                    SignatureStatus = SignatureStatus.NotNeeded,
                    GateId = response.GateId,
                    DeviceMessage = GetDeviceErrorMessage(postResult.Code, locale),
                    HostTags = hostTags
                };
        }

        /// <summary>
        /// Reads the CVMType value from the pipe-separated DF6F tag. For example,
        /// "X=1|CVMType=1E|Y=2" gives "1E". A missing tag, no CVMType segment, or a segment that
        /// does not split into exactly two parts gives an empty string.
        /// </summary>
        private static string GetSelectedCvmMethod(List<Parameter> tags)
        {
            // A null value means the tag is absent, and it is treated as no CVM rather than an
            // error.
            string df6f = tags.GetParameterValue<string>("DF6F");
            if (df6f == null) return string.Empty;

            // Only the first segment starting with "CVMType" is used. Empty segments from doubled
            // pipes are dropped before the search.
            string cvmTag = df6f.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(param => param.StartsWith("CVMType"));
            if (cvmTag == null) return string.Empty;

            // Empty entries are removed, so "CVMType=" yields one part and "a=b=c" three, and both
            // give an empty string. The value is trimmed of surrounding spaces.
            var arr = cvmTag.Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
            return arr.Length == 2 ? arr[1].Trim() : string.Empty;
        }

        /// <summary>
        /// Prompts for a contactless or quick-chip PIN and returns the device's PIN data. Failures
        /// come back as EncryptedPinData whose Result did not complete, never as null.
        /// </summary>
        private EncryptedPinData AcceptCtlsOrQcPin(CardData cardData, HalTransactionData txnData, CallbackAsTask<string> statusUpdate, Locale locale, bool isCommonDebit, int pinEntryAttempt, int pinTryRemainder)
        {
            // This status is set on every prompt, first tries and retries alike.
            statusUpdate.Invoke(locale.PosPinEntry);
            // For CTL transaction that is a cash back transaction, it's not allowed to bypass.
            bool canPinBypass = Config.ProcessorConfig.IsPinBypassAllowedForAID(cardData.SelectedAid, !cardData.PosEntryMode.IsContactless())
                             && (txnData.CashbackAmount == null || txnData.CashbackAmount.Value == 0);
            // Bypass is offered only when the AID allows it for this entry mode and there is no
            // cashback. The second argument is true when the entry is not contactless. For
            // example, a cashback of 5.00 removes the bypass option. One remaining try selects the
            // last-try prompt text.
            string prompt = pinTryRemainder != 1 ?
                    canPinBypass ? locale.EnterPinCanBypass : locale.EnterPin :
                    canPinBypass ? locale.EnterPinLastCanBypass : locale.EnterPinLast;

            // No processing message is passed here, unlike the MSR debit prompt, which passes
            // EnterPinProcessing.
            var pinData = DeviceApi.EnterPin(txnData, cardData, pinEntryAttempt, canPinBypass, prompt, string.Empty, null);
            // A null device reply is logged and turned into an InternalFailure so the caller's
            // Result check is enough.
            if (pinData == null)
            {
                Log.Write($"{nameof(AcceptCtlsOrQcPin)}: Error. {nameof(DeviceApi)}.{nameof(DeviceApi.EnterPin)} returned an invalid null response.", Logger.RecordType.Error);
                return new EncryptedPinData { Result = new ResultType(CommandStatusType.InternalFailure, "PIN entry error") };
            }
            if (pinData.Result.IsNotCompleted)
            {
                var errorResult = pinData.Result;
                // A NoResponse failure gets the POS timeout message, while other failures keep the
                // device's own result.
                if (errorResult.Code == CommandStatusType.NoResponse) errorResult = new ResultType(CommandStatusType.NoResponse, locale.PosPinEntryTimeout);
                Log.Write($"{nameof(AcceptCtlsOrQcPin)}: Error. {nameof(DeviceApi)}.{nameof(DeviceApi.EnterPin)} failed: {errorResult}", Logger.RecordType.Error);
                return new EncryptedPinData { Result = errorResult };
            }
            // A bypassed PIN still returns completed data with IsPinBypassed set, which the caller
            // uses in the common-debit signature rule.
            Log.Write(pinData.IsPinBypassed ? $"{nameof(CtlsOrQuickChipTransactionSequence)}: PIN entry bypassed." : $"{nameof(CtlsOrQuickChipTransactionSequence)}: PIN captured.", Logger.RecordType.Information);
            return pinData;
        }
    }
}
