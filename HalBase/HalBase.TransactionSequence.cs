/*
 * Runs the card transaction sequence for the HAL base class and handles its side steps: health
 * card (IIAS) amount lookup, total confirmation, signature capture and upload, reversal after a
 * failure, and end-of-transaction cleanup. PerformTransactionSequence raises a begin event, picks
 * a sub-sequence by card entry mode, and raises an end event. Every failure path goes through
 * ProcessTransactionSequenceError, which reverses the transaction through
 * ReverseTransactionDueToError whenever the failing response carries a GateId, then reports the
 * failure through DeviceApi.OnTransactionResult. Most steps first notify
 * DeviceApi.OnTransactionEvent and stop if that call does not complete. FinalizeTransaction
 * signals NoTransactionInProgress, clears DeferredAmounts and releases
 * _deviceProcessTransactionLock, so it must run on the thread that took that lock.
 */
namespace FenviLin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using DeviceFramework;
    using DeviceFramework.Data;
    using DeviceFramework.CommonTypes;
    using NorlaZa;

    /// <summary>
    /// HAL base class.
    /// </summary>
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Gets IIAS Flex Fsa amount data.
        /// </summary>
        /// <param name="txnData">Transaction data.</param>
        /// <param name="cardData">Card data.</param>
        /// <param name="locale">Locale object.</param>
        /// <param name="iiasCallback">POS callback to obtain IIAS amounts data.</param>
        /// <param name="iiasFromServer">True indicates that IIAS amounts must be retrieved from server.</param>
        /// <returns>Health card amounts.</returns>
        private IiasAmountsData GetIiasAmounts(
            HalTransactionData txnData, CardData cardData, Locale locale, Func<string, Dictionary<string, string>> iiasCallback, bool iiasFromServer)
        {
            // With a server check requested, a card that the server says is not a health card gets
            // an empty IiasAmountsData, and the POS callback is never called.
            if (iiasFromServer)
            {
                this.Log.WriteTrace("FenviLin.GetIiasAmounts: Checking if it is a Health Card by calling the IIAS server.");
                if (this.IsHealthCard(txnData, cardData, locale) == false)
                {
                    this.Log.Write("GetIiasAmounts: IIAS server indicates that it is NOT a Health Card.");
                    return new IiasAmountsData();
                }
                else
                {
                    this.Log.Write("GetIiasAmounts: IIAS server indicates that it is a Health Card.");
                }
            }

            this.Log.WriteTrace("FenviLin.GetIiasAmounts: Invoking IIAS callback.");

            Dictionary<string, string> iiasResult;
            try
            {
                // The callback gets only the first six characters of the PAN. Any exception here,
                // including the one Substring throws for a PAN shorter than six characters,
                // becomes an ErrorException with Rejected status and the locale's transaction
                // error message.
                iiasResult = iiasCallback(cardData.Pan.Substring(0, 6));
            }
            catch (Exception ex)
            {
                this.Log.WriteTrace("FenviLin.GetIiasAmounts: Error. Health card amounts callback have failed with an exception. " + ex.Message);
                throw new ErrorException(
                    "2",
                    "Error",
                    "Unable to obtain health card amounts from the callback provided by POS. " + ex.Message,
                    CommandStatusType.Rejected,
                    locale.TransactionError,
                    "E");
            }

            // This forces partial approval off for health card sales. The indexer mutates the
            // dictionary the callback returned. It overwrites any value already held under the
            // exact key "allow_partial".
            iiasResult["allow_partial"] = "0";

            // Collects the raw callback pairs that go back to the caller. The Amount and SalesTax
            // keys are left out; all other keys are kept, including unknown ones and the forced
            // allow_partial entry.
            var iiasAmounts = new List<KeyValuePair<string, string>>();

            // Each nullable amount stays null when its key is absent, so the later checks can tell
            // "not supplied" apart from an explicit zero.
            decimal? amtHealth4SValue = null;
            decimal? amountValue = null;
            decimal? salesTaxValue = null;
            decimal? amtPrescr4UValue = null;
            decimal? amtVision4VValue = null;
            decimal? amtDental4XValue = null;
            decimal? amtClinic4WValue = null;

            foreach (var param in iiasResult)
            {
                // Keys are upper-cased before matching, so "amount", "Amount" and "AMOUNT" hit the
                // same case. If two keys differ only in case, the one enumerated last sets the
                // parsed value.
                switch (param.Key.ToUpper())
                {
                    case "AMTHEALTH4S":
                        decimal amtHealth4S;
                        // decimal.TryParse uses the current culture. A value that fails to parse
                        // aborts the whole lookup with a Rejected ErrorException naming the key
                        // and the bad value. This applies to every recognised key below.
                        if (decimal.TryParse(param.Value, out amtHealth4S))
                        {
                            amtHealth4SValue = amtHealth4S;
                        }
                        else
                        {
                            throw new ErrorException(
                                "2",
                                "Error",
                                $"Invalid amount '{param.Value}' provided in the IIAS response parameter AmtHealth4S.",
                                CommandStatusType.Rejected,
                                locale.TransactionError,
                                "E");
                        }

                        // Break, not continue, so this health amount is also added to the returned
                        // list.
                        break;
                    // Amount is parsed the same way but then skips the list through continue. It
                    // only takes part in the total.
                    case "AMOUNT":
                        decimal amount;
                        if (decimal.TryParse(param.Value, out amount))
                        {
                            amountValue = amount;
                        }
                        else
                        {
                            throw new ErrorException(
                                "2",
                                "Error",
                                $"Invalid amount '{param.Value}' provided in the IIAS response parameter Amount.",
                                CommandStatusType.Rejected,
                                locale.TransactionError,
                                "E");
                        }

                        // Continue jumps past iiasAmounts.Add, so Amount never appears in the
                        // returned pairs.
                        continue;
                    // SalesTax is also kept out of the list. It is passed to IiasAmountsData as
                    // its own argument instead.
                    case "SALESTAX":
                        decimal salesTax;
                        if (decimal.TryParse(param.Value, out salesTax))
                        {
                            salesTaxValue = salesTax;
                        }
                        else
                        {
                            throw new ErrorException(
                                "2",
                                "Error",
                                $"Invalid amount '{param.Value}' provided in the IIAS response parameter SalesTax.",
                                CommandStatusType.Rejected,
                                locale.TransactionError,
                                "E");
                        }

                        continue;
                    // The four itemized category amounts (prescription, vision, dental, clinic)
                    // are kept in the list and summed further down for the check against the
                    // total.
                    case "AMTPRESCR4U":
                        decimal amtPrescr4U;
                        if (decimal.TryParse(param.Value, out amtPrescr4U))
                        {
                            amtPrescr4UValue = amtPrescr4U;
                        }
                        else
                        {
                            throw new ErrorException(
                                "2",
                                "Error",
                                $"Invalid amount '{param.Value}' provided in the IIAS response parameter AmtPrescr4U.",
                                CommandStatusType.Rejected,
                                locale.TransactionError,
                                "E");
                        }

                        break;
                    case "AMTVISION4V":
                        decimal amtVision4V;
                        if (decimal.TryParse(param.Value, out amtVision4V))
                        {
                            amtVision4VValue = amtVision4V;
                        }
                        else
                        {
                            throw new ErrorException(
                                "2",
                                "Error",
                                $"Invalid amount '{param.Value}' provided in the IIAS response parameter AmtVision4V.",
                                CommandStatusType.Rejected,
                                locale.TransactionError,
                                "E");
                        }

                        break;
                    case "AMTDENTAL4X":
                        decimal amtDental4X;
                        if (decimal.TryParse(param.Value, out amtDental4X))
                        {
                            amtDental4XValue = amtDental4X;
                        }
                        else
                        {
                            throw new ErrorException(
                                "2",
                                "Error",
                                $"Invalid amount '{param.Value}' provided in the IIAS response parameter AmtDental4X.",
                                CommandStatusType.Rejected,
                                locale.TransactionError,
                                "E");
                        }

                        break;
                    case "AMTCLINIC4W":
                        decimal amtClinic4W;
                        if (decimal.TryParse(param.Value, out amtClinic4W))
                        {
                            amtClinic4WValue = amtClinic4W;
                        }
                        else
                        {
                            throw new ErrorException(
                                "2",
                                "Error",
                                $"Invalid amount '{param.Value}' provided in the IIAS response parameter AmtClinic4W.",
                                CommandStatusType.Rejected,
                                locale.TransactionError,
                                "E");
                        }

                        break;
                }

                // Reached by every key that ends in break or matches no case, for example the
                // allow_partial entry set to "0" above.
                iiasAmounts.Add(param);
            }

            // The total prefers Amount, then AmtHealth4S, then the request amount. Example: with
            // no Amount, AmtHealth4S = 50.00 and RequestAmount = 80.00, the total is 50.00. If
            // neither key is present, the total is 80.00.
            var total = amountValue ?? amtHealth4SValue ?? txnData.RequestAmount;
            // A zero total is rejected as invalid FSA usage for every transaction type except
            // "load".
            if (total == 0.0m && txnData.TransactionType != "load")
            {
                throw new ErrorException(
                    "2",
                    "Error",
                    "Invalid FSA card usage.",
                    CommandStatusType.InvalidRequest,
                    locale.TransactionError,
                    "E");
            }

            // Missing categories count as zero. Example: Prescr 20 + Vision 10 + Clinic 15 with no
            // Dental gives 45. That passes against a total of 50 but fails against a total of 40.
            var sum = (amtPrescr4UValue ?? 0.0m) + (amtVision4VValue ?? 0.0m) + (amtDental4XValue ?? 0.0m)
                      + (amtClinic4WValue ?? 0.0m);
            if (total < sum)
            {
                throw new ErrorException(
                    "2",
                    "Error",
                    "Invalid FSA card usage, itemized sum is greater than the total.",
                    CommandStatusType.InvalidRequest,
                    locale.TransactionError,
                    "E");
            }

            // When SalesTax was not supplied, the nullable comparison is false, so a missing tax
            // always passes. A tax equal to the total also passes.
            if (salesTaxValue > total)
            {
                throw new ErrorException(
                    "2",
                    "Error",
                    "Sales tax is greater than the sales.",
                    CommandStatusType.InvalidRequest,
                    locale.TransactionError,
                    "E");
            }

            // The total and tax go out as separate values, and the collected list carries the
            // remaining raw pairs.
            return new IiasAmountsData(total, salesTaxValue, iiasAmounts);
        }

        /// <summary>
        /// Confirms total amount.
        /// </summary>
        /// <param name="txnData">Transaction data.</param>
        /// <param name="cardData">Card data.</param>
        /// <returns>The transaction result.</returns>
        private ResultType ConfirmTotal(HalTransactionData txnData, CardData cardData)
        {
            var transConfig   = this.Config.TransConfig;
            var locale        = txnData.SelectedLocale;

            // The on-screen prompt is skipped when the transaction asks for no confirmation, the
            // total is zero, contactless or quick chip confirmation is disabled for that card
            // type, or the chip has already declined offline.
            if (txnData.IsConfirmTotal == false
             || txnData.TotalAmount == 0
             || (cardData.PosEntryMode.IsContactless() && transConfig.CtlsConfirmTotal == false)
             || (cardData.IsQuickChip               && transConfig.QuickChipConfirmTotal == false)
             || (cardData.IsOfflineChipDecline))
            {
                this.Log.Write("ConfirmTotal: Total confirmation skipped.", Logger.RecordType.Information);
            }
            else
            {
                // Only the prompt text depends on the skip test. The ConfirmTotal event below is
                // raised in both branches.
                txnData.StatusUpdate.Invoke(locale.PosConfirmTotal);

                this.Log.WriteTrace("FenviLin.ConfirmTotal: Calling ConfirmAmount for Total.");
            }

            this.Log.WriteTrace("FenviLin.ConfirmTotal: OnTransactionEvent. Step ConfirmTotal.");
            // DeviceApi decides whether the confirmation succeeded. A completed result returns the
            // shared Completed value straight away.
            var result = this.DeviceApi.OnTransactionEvent(TransactionStep.ConfirmTotal, txnData, cardData);
            if (result.IsCompleted != false)
            {
                return ResultType.Completed;
            }

            this.Log.Write("ConfirmTotal: Error. Total confirmation has failed. " + result, Logger.RecordType.Error);

            this.Log.WriteTrace("FenviLin.ConfirmTotal: OnTransactionResult. Step ConfirmTotal.");
            // On failure, the failure and a device message for its code are handed to
            // OnTransactionResult.
            var transTotalResult = this.DeviceApi.OnTransactionResult(
                TransactionStep.ConfirmTotal,
                result,
                GetDeviceErrorMessage(result.Code, locale),
                txnData,
                cardData);

            // If the result handler completes, the original failure is returned. If the handler
            // itself fails, its own result is returned instead.
            return transTotalResult.IsCompleted ? result : transTotalResult;
        }

        /// <summary>
        /// Performs the transaction sequence.
        /// </summary>
        /// <param name="txnData">Transaction data.</param>
        /// <param name="cardData">Card data.</param>
        /// <param name="pinTryRemainder">PIN try reminder.</param>
        /// <returns>Sequence response.</returns>
        private SequenceResponse PerformTransactionSequence(HalTransactionData txnData, CardData cardData, int pinTryRemainder)
        {
            var locale = txnData.SelectedLocale;
            var statusUpdate = txnData.StatusUpdate;

            this.Log.WriteTrace("FenviLin.PerformTransactionSequence: OnTransactionEvent. TransactionSequenceBegin.");
            // The begin event runs before any card-specific work. If it fails, the error response
            // has no GateId, so ProcessTransactionSequenceError reports the failure without trying
            // a reversal.
            var result = this.DeviceApi.OnTransactionEvent(TransactionStep.TransactionSequenceBegin, txnData, cardData);
            if (result.IsNotCompleted)
            {
                this.Log.Write("PerformTransactionSequence: Error. Beginning of the transaction has failed. " + result, Logger.RecordType.Error);
                return this.ProcessTransactionSequenceError(
                    txnData,
                    cardData,
                    new SequenceResponse
                    {
                        Result = result,
                        DeviceMessage = GetDeviceErrorMessage(result.Code, locale),
                        SignatureStatus = SignatureStatus.NotNeeded,
                        TransactionResult = TransactionResult.Undefined
                    });
            }

            SequenceResponse sequenceResponse;

            // Every ProcessTransactionSequenceError call in the switch sits inside this try. An
            // exception thrown from one of them is also caught below and reported again.
            try
            {
                switch (cardData.PosEntryMode)
                {
                    case CardEntryMode.ContactEmv:
                        // Quick chip cards inserted in contact mode use the same sequence as
                        // contactless EMV, and no card removal step follows.
                        if (cardData.IsQuickChip)
                        {
                            this.Log.WriteTrace("FenviLin.PerformTransactionSequence: CtlsOrQuickChipTransactionSequence.");
                            sequenceResponse = this.CtlsOrQuickChipTransactionSequence(txnData, cardData);
                            if (sequenceResponse.Result.IsCompleted)
                            {
                                break;
                            }

                            // A wrong PIN is not treated as an error while tries remain and the
                            // device config says a new PIN needs new card entry. Only an
                            // InvalidPin-style event is raised, the response is returned without
                            // reversal or result reporting, and the caller can retry.
                            if (sequenceResponse.TransactionResult == TransactionResult.InvalidPin
                                && pinTryRemainder > 0
                                && this.Config.DeviceConfig.IsInvalidPinRequiresCardEntry)
                            {
                                // Example: with one try left and OnlinePinTryCount = 3, the step
                                // is InvalidPinLastTry. With OnlinePinTryCount = 1, or with more
                                // than one try left, it is InvalidPin.
                                TransactionStep step = pinTryRemainder == 1 && this.Config.TransConfig.OnlinePinTryCount != 1
                                    ? TransactionStep.InvalidPinLastTry
                                    : TransactionStep.InvalidPin;

                                this.Log.WriteTrace($"FenviLin.PerformTransactionSequence: OnTransactionEvent. {step}.");

                                result = this.DeviceApi.OnTransactionEvent(step, txnData, cardData);
                                // A failing PIN event replaces only Result. TransactionResult
                                // stays InvalidPin in the returned response.
                                if (result.IsNotCompleted)
                                {
                                    sequenceResponse.Result = result;
                                }

                                return sequenceResponse;
                            }

                            // Any other quick chip failure, or an invalid PIN with no retry
                            // allowed, goes through the normal error path, which reverses the
                            // transaction if a GateId was set.
                            return this.ProcessTransactionSequenceError(txnData, cardData, sequenceResponse);
                        }

                        this.Log.WriteTrace("FenviLin.PerformTransactionSequence: EmvTransactionSequence.");
                        // Full contact EMV runs its own sequence, and the card must be removed
                        // after it succeeds.
                        sequenceResponse = this.EmvTransactionSequence(txnData, cardData);
                        if (sequenceResponse.Result.IsNotCompleted)
                        {
                            return this.ProcessTransactionSequenceError(txnData, cardData, sequenceResponse);
                        }

                        // The remove-card prompt is shown only after the EMV sequence has
                        // succeeded.
                        statusUpdate.Invoke(locale.PosRemoveCard);

                        this.Log.WriteTrace("FenviLin.PerformTransactionSequence: CardRemovalRequest.");
                        result = this.DeviceApi.RemoveCard(txnData, cardData);
                        if (result.IsNotCompleted)
                        {
                            // A removal failure after a successful EMV sequence copies the GateId
                            // and both server responses into the error response, so the processed
                            // transaction is reversed.
                            return this.ProcessTransactionSequenceError(
                                txnData,
                                cardData,
                                new SequenceResponse
                                {
                                    Result = result,
                                    DeviceMessage = GetDeviceErrorMessage(result.Code, locale),
                                    DeviceTransactionReply = sequenceResponse.DeviceTransactionReply,
                                    GateId = sequenceResponse.GateId,
                                    SignatureStatus = SignatureStatus.NotNeeded,
                                    TransactionResult = TransactionResult.Error,
                                    TransactionInitiationResponse = sequenceResponse.TransactionInitiationResponse,
                                    TransactionCompletionResponse = sequenceResponse.TransactionCompletionResponse
                                });
                        }

                        this.Log.Write("PerformTransactionSequence: Card removed.", Logger.RecordType.Information);
                        break;

                    // Swiped, keyed and contactless magnetic-stripe cards share one sequence, with
                    // no card removal and no PIN retry handling.
                    case CardEntryMode.Msr:
                    case CardEntryMode.Keyed:
                    case CardEntryMode.ContactlessMsd:
                        this.Log.WriteTrace("FenviLin.PerformTransactionSequence: MsrKeyedTransactionSequence.");
                        sequenceResponse = this.MsrKeyedTransactionSequence(txnData, cardData);
                        if (sequenceResponse.Result.IsNotCompleted)
                        {
                            return this.ProcessTransactionSequenceError(txnData, cardData, sequenceResponse);
                        }

                        break;

                    // Contactless EMV repeats the quick chip handling above, including the invalid
                    // PIN retry rule and its step choice.
                    case CardEntryMode.ContactlessEmv:
                        this.Log.WriteTrace("FenviLin.PerformTransactionSequence: MsrKeyedTransactionSequence.");
                        sequenceResponse = this.CtlsOrQuickChipTransactionSequence(txnData, cardData);
                        if (sequenceResponse.Result.IsCompleted)
                        {
                            break;
                        }

                        if (sequenceResponse.TransactionResult == TransactionResult.InvalidPin
                            && pinTryRemainder > 0
                            && this.Config.DeviceConfig.IsInvalidPinRequiresCardEntry)
                        {
                            TransactionStep step = pinTryRemainder == 1 && this.Config.TransConfig.OnlinePinTryCount != 1
                                ? TransactionStep.InvalidPinLastTry
                                : TransactionStep.InvalidPin;

                            this.Log.WriteTrace($"FenviLin.PerformTransactionSequence: OnTransactionEvent. {step}.");

                            result = this.DeviceApi.OnTransactionEvent(step, txnData, cardData);
                            if (result.IsNotCompleted)
                            {
                                sequenceResponse.Result = result;
                            }

                            return sequenceResponse;
                        }

                        return this.ProcessTransactionSequenceError(txnData, cardData, sequenceResponse);

                    // Any other entry mode fails with InternalFailure. No server call has been
                    // made, so no reversal is attempted.
                    default:
                        return this.ProcessTransactionSequenceError(
                            txnData,
                            cardData,
                            new SequenceResponse
                            {
                                Result = new ResultType
                                {
                                    Code = CommandStatusType.InternalFailure,
                                    Message = $"Card entry mode {cardData.PosEntryMode} is not supported."
                                },
                                DeviceMessage = locale.TransactionError,
                                SignatureStatus = SignatureStatus.NotNeeded,
                                TransactionResult = TransactionResult.Error
                            });
                }

                // The reply can be null after a completed sequence, so the log message checks for
                // that before reading its fields.
                var reply = sequenceResponse.DeviceTransactionReply;

                this.Log.Write(
                    reply != null
                        ? $"PerformTransactionSequence: Transaction sequence completed. Response: '{reply.response}', Description: '{reply.description}'."
                        : "PerformTransactionSequence: Transaction sequence completed. Server response object is null.",
                    Logger.RecordType.Information);

                this.Log.WriteTrace("FenviLin.PerformTransactionSequence: OnTransactionEvent. TransactionSequenceEnd.");
                // The end event can still fail a completed transaction. In that case the GateId
                // and server responses are carried over so the transaction is reversed.
                result = this.DeviceApi.OnTransactionEvent(TransactionStep.TransactionSequenceEnd, txnData, cardData);
                if (result.IsNotCompleted)
                {
                    return this.ProcessTransactionSequenceError(
                        txnData,
                        cardData,
                        new SequenceResponse
                        {
                            Result = result,
                            DeviceMessage = GetDeviceErrorMessage(result.Code, locale),
                            DeviceTransactionReply = sequenceResponse.DeviceTransactionReply,
                            GateId = sequenceResponse.GateId,
                            SignatureStatus = SignatureStatus.NotNeeded,
                            TransactionResult = TransactionResult.Error,
                            TransactionInitiationResponse = sequenceResponse.TransactionInitiationResponse,
                            TransactionCompletionResponse = sequenceResponse.TransactionCompletionResponse
                        });
                }

                return sequenceResponse;
            }
            catch (Exception ex)
            {
                // A non-ErrorException is replaced by a generic InternalFailure error, so its own
                // message is not passed on. The response built here has no GateId, so an exception
                // never leads to a reversal.
                var exception = ex as ErrorException
                                ?? new ErrorException("2", "Error", "Transaction error", CommandStatusType.InternalFailure, locale.TransactionError, "E");

                this.Log.Write($"PerformTransactionSequence: Error. Transaction failed with an exception. {exception}", Logger.RecordType.Error);

                return this.ProcessTransactionSequenceError(
                    txnData,
                    cardData,
                    new SequenceResponse
                    {
                        Result = new ResultType
                        {
                            Code = exception.ResultCode,
                            Message = exception.Description
                        },
                        DeviceMessage = exception.DeviceMessage
                    });
            }
        }

        /// <summary>
        /// Processes a transaction sequence error.
        /// </summary>
        /// <param name="txnData">Transaction data.</param>
        /// <param name="cardData">Card data.</param>
        /// <param name="sequenceResponse">Sequence response.</param>
        /// <returns>Sequence response.</returns>
        private SequenceResponse ProcessTransactionSequenceError(HalTransactionData txnData, CardData cardData, SequenceResponse sequenceResponse)
        {
            string deviceMessage;

            // Keeps the original failure. It is passed to the result handler and used as the
            // reversal's error message.
            var transactionResult = sequenceResponse.Result;

            // Reverse the transaction
            if (sequenceResponse.GateId.HasValue)
            {
                // A GateId means the server has registered the transaction, so it is voided before
                // the failure is reported.
                var result = this.ReverseTransactionDueToError(
                    txnData,
                    cardData,
                    sequenceResponse.TransactionInitiationResponse,
                    sequenceResponse.TransactionCompletionResponse,
                    transactionResult.Message,
                    sequenceResponse.GateId.Value);

                // The reversal's device message replaces the original only when the reversal
                // itself did not complete. ReverseTransactionDueToError reports a non-zero void
                // response code as Completed, so the original message stays in that case.
                deviceMessage = result.Result.IsNotCompleted ? result.DeviceMessage : sequenceResponse.DeviceMessage;
            }
            else
            {
                deviceMessage = sequenceResponse.DeviceMessage;
            }

            // Only an InvalidPin result is reported as InvalidPin; every other failure is reported
            // as TransactionFailed.
            TransactionStep step = sequenceResponse.TransactionResult != TransactionResult.InvalidPin
                ? TransactionStep.TransactionFailed
                : TransactionStep.InvalidPin;

            this.Log.WriteTrace($"FenviLin.PerformTransactionSequence: OnTransactionResult. {step}.");

            // The handler's result overwrites the local transactionResult. Both names then refer
            // to the same object.
            var result1 = transactionResult = this.DeviceApi.OnTransactionResult(step, transactionResult, deviceMessage, txnData, cardData);
            // The response keeps its original failure result unless the result handler itself
            // fails, in which case the handler's result replaces it.
            if (result1.IsNotCompleted)
            {
                sequenceResponse.Result = transactionResult;
            }

            return sequenceResponse;
        }

        /// <summary>
        /// Reverses transaction.
        /// </summary>
        /// <param name="txnData">Transaction data.</param>
        /// <param name="cardData">Card data.</param>
        /// <param name="transactionInitiationResponse">Transaction initialization response.</param>
        /// <param name="transactionCompletionResponse">Transaction completion response.</param>
        /// <param name="errorMessage">Error message.</param>
        /// <param name="gateIdValue">Gate Id value.</param>
        /// <returns>Device response.</returns>
        private DeviceResponseType ReverseTransactionDueToError(
            HalTransactionData txnData,
            CardData cardData,
            TransactionInitiationResponse transactionInitiationResponse,
            TransactionCompletionResponse transactionCompletionResponse,
            string errorMessage,
            int gateIdValue)
        {
            this.Log.WriteTrace($"FenviLin.ReverseTransaction: GateId: {gateIdValue}. Reversing the transaction.");

            var locale = txnData.SelectedLocale;

            // Picks the tags sent with the void. When both server responses exist and completed,
            // the initiation tags are merged with the completion parameters. Otherwise a completed
            // completion response alone is used, then a completed initiation response alone, then
            // an empty list. Example: a completed initiation response with a null completion
            // response gives just the initiation tags.
            List<Parameter> tags = (transactionCompletionResponse == null
                                    || transactionInitiationResponse == null
                                    || transactionInitiationResponse.Result.IsNotCompleted
                                    || transactionCompletionResponse.Result.IsNotCompleted)
                                     ? transactionCompletionResponse != null
                                       && transactionCompletionResponse.Result.IsCompleted
                                           ? transactionCompletionResponse.ToParametersList()
                                           : transactionInitiationResponse != null && transactionInitiationResponse.Result.IsCompleted
                                               ? transactionInitiationResponse.Tags
                                               : new List<Parameter>()
                                     : transactionInitiationResponse.Tags.MergeParameters(transactionCompletionResponse.ToParametersList());

            var errorMessageStr = errorMessage;
            // A period is added so the suffixes below read as sentences. Example: "Timeout"
            // becomes "Timeout. Transaction reversed". A null message stays null, and the suffix
            // then starts with a space.
            if (errorMessageStr != null && !errorMessageStr.EndsWith("."))
            {
                errorMessageStr = errorMessageStr + '.';
            }

            try
            {
                // The CardRemoved reason needs a cancelled completion response and an error
                // message that is the very same string instance as locale.PosCardRemoved.
                // ReferenceEquals compares instances, not text, so an equal but separate string
                // gives DeviceError.
                string voidReason = transactionCompletionResponse != null
                                    && transactionCompletionResponse.Result.Code == CommandStatusType.Cancelled
                                    && object.ReferenceEquals(errorMessage, locale.PosCardRemoved)
                    ? "CardRemoved"
                    : "DeviceError";

                // The tag selection above sits outside this try, so only SubmitVoid failures are
                // turned into responses here.
                var reply = this.SubmitVoid(txnData, cardData, tags, voidReason, gateIdValue, txnData.SelectedLocale);

                // A response code of "0" means the void succeeded. Both branches return Completed
                // and differ only in the message, so a refused void does not change the caller's
                // device message.
                return reply != null && reply.responsecode == "0"
                    ? new DeviceResponseType { Result = new ResultType { Code = CommandStatusType.Completed, Message = errorMessageStr + " Transaction reversed" } }
                    : new DeviceResponseType { Result = new ResultType { Code = CommandStatusType.Completed, Message = errorMessageStr + " Transaction reversal failed" } };
            }
            catch (ErrorException ex)
            {
                // An ErrorException keeps its own result code and device message, and the message
                // includes the GateId.
                return new DeviceResponseType
                {
                    Result = new ResultType
                    {
                        Code = ex.ResultCode,
                        Message = $"{errorMessageStr} Transaction reversal failed. GateId: {gateIdValue}"
                    },
                    DeviceMessage = ex.DeviceMessage
                };
            }
            catch (Exception ex)
            {
                // Any other exception becomes Rejected with the locale's generic transaction error
                // message and the exception text.
                return new DeviceResponseType
                {
                    Result = new ResultType
                    {
                        Code = CommandStatusType.Rejected,
                        Message = $"{errorMessageStr} Transaction reversal failed with error: {ex.Message}. Gate Id: {gateIdValue}"
                    },
                    DeviceMessage = locale.TransactionError
                };
            }
        }

        /// <summary>
        /// Captures and uploads a signature to the Transaction Switch.
        /// </summary>
        /// <param name="txnData">Transaction data.</param>
        /// <param name="cardData">Card data.</param>
        /// <param name="gateId">Transaction gate Id.</param>
        /// <param name="signatureStatus">Signature result.</param>
        /// <returns>The operation result.</returns>
        /// <remarks>The signature capture is skipped if signature capture is not supported on the device or by the configuration.</remarks>
        private ResultType CaptureAndUploadSignature(HalTransactionData txnData, CardData cardData, int? gateId, out NorlaZa.SignatureStatus signatureStatus)
        {
            // The out parameter is assigned on every return path, and the finally block logs the
            // finish even when an exception escapes.
            try
            {
                this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: Starting.");

                // A device without signature support counts as success with status NotSupported,
                // so the transaction goes on without a signature.
                if (this.Config.DeviceConfig.IsDeviceSupportSignature == false)
                {
                    signatureStatus = SignatureStatus.NotSupported;
                    return ResultType.Completed;
                }

                var locale = txnData.SelectedLocale;
                var statusUpdate = txnData.StatusUpdate;

                // The signature prompt is sent before the GateId check, so it also shows when the
                // capture fails straight away on a bad GateId.
                statusUpdate.Invoke(locale.PosSignatureEntry);

                // A missing or zero GateId gives nothing to attach the image to on the server, so
                // the capture fails with InvalidRequest.
                if (gateId.HasValue == false || gateId.Value == 0)
                {
                    this.Log.Write("CaptureAndUploadSignature: Error. Signature capture failed, gateId is invalid.", Logger.RecordType.Error);
                    signatureStatus = SignatureStatus.NotSupported;
                    return new ResultType
                    {
                        Code = CommandStatusType.InvalidRequest,
                        Message = "The transaction gateId is invalid, unable to capture the signature"
                    };
                }

                this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: OnTransactionEvent. Signature.");
                var result = this.DeviceApi.OnTransactionEvent(TransactionStep.Signature, txnData, cardData);
                if (result.IsNotCompleted)
                {
                    this.Log.Write("PerformTransactionSequence: Error. Signature capture failed. " + result, Logger.RecordType.Error);
                    signatureStatus = SignatureStatus.NotSupported;

                    this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: OnTransactionResult. Signature.");
                    // Card data is passed as null to the result handler here and in the other
                    // signature failure paths.
                    return this.DeviceApi.OnTransactionResult(
                        TransactionStep.Signature,
                        result,
                        GetDeviceErrorMessage(result.Code, locale),
                        txnData,
                        null);
                }

                EntryResponse signature;
                do
                {
                    // A cancelled signature raises SignatureCancelled. If that event completes,
                    // the capture ends as Completed with no signature. If it does not complete,
                    // the loop asks for the signature again, and it repeats until the user signs,
                    // an event completes or another error occurs.
                    signature = this.DeviceApi.GetSignature(txnData);
                    if (signature.Result.Code == CommandStatusType.Cancelled)
                    {
                        this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: OnTransactionEvent. SignatureCancelled.");
                        if (this.DeviceApi.OnTransactionEvent(TransactionStep.SignatureCancelled, txnData, cardData).IsNotCompleted == false)
                        {
                            signatureStatus = SignatureStatus.NotSupported;
                            return ResultType.Completed;
                        }
                    }
                }
                while (signature.Result.Code == CommandStatusType.Cancelled);

                // Any non-cancelled, non-completed result from GetSignature is reported as a
                // signature failure.
                if (signature.Result.IsNotCompleted)
                {
                    signatureStatus = SignatureStatus.NotSupported;

                    this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: OnTransactionResult. Signature.");
                    return this.DeviceApi.OnTransactionResult(
                        TransactionStep.Signature,
                        signature.Result,
                        GetDeviceErrorMessage(signature.Result.Code, locale),
                        txnData,
                        null);
                }

                var commConfig = this.Config.CommConfig;
                // The upload client takes its URLs, debug flag and optional proxy settings from
                // the communication config.
                var images = new TaldeTo.Images
                {
                    debug = this.Config.IsDebug,
                    transURL = commConfig.TransUrl,
                    statsURL = commConfig.StatsUrl
                };
                if (commConfig.Proxy != null)
                {
                    images.UsePreconfigProxy = commConfig.Proxy.UseDefaultProxy;
                    images.Proxy = commConfig.Proxy.Proxy;
                }

                var request = txnData.Request;

                TaldeTo.Images.UploadSignatureReply reply;
                try
                {
                    this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: UploadSignature.");
                    // The image is uploaded under the transaction's GateId, using the site and
                    // credentials from the original request.
                    reply = images.UploadSignature(
                        new TaldeTo.Images.UploadSignatureRequest
                        {
                            username = request.username,
                            password = request.password,
                            siteid = request.siteid,
                            gateid = gateId.Value,
                            filetype = "2",
                            imagedata = signature.Data
                        },
                        60);
                }
                catch (Exception ex)
                {
                    // Upload exceptions are reported as Rejected with the locale's signature error
                    // message, and the exception text goes into the result message.
                    signatureStatus = SignatureStatus.NotSupported;

                    this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: Signature capture failed. Exception: " + Environment.NewLine + ex);

                    this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: OnTransactionResult. Signature.");
                    return this.DeviceApi.OnTransactionResult(
                        TransactionStep.Signature,
                        new ResultType { Code = CommandStatusType.Rejected, Message = "Signature upload failed. " + ex.Message },
                        locale.SignatureError,
                        txnData,
                        null);
                }

                // A response code other than "0" is treated as a failed upload, and the server's
                // description is added to the result message.
                if (reply.responsecode != "0")
                {
                    signatureStatus = SignatureStatus.NotSupported;

                    this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: Signature capture failed. " + reply.description);

                    this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: OnTransactionResult.");
                    return this.DeviceApi.OnTransactionResult(
                        TransactionStep.Signature,
                        new ResultType { Code = CommandStatusType.Rejected, Message = "Signature upload failed. " + reply.description },
                        locale.SignatureError,
                        txnData,
                        null);
                }

                // Captured is set only after the server has accepted the image.
                signatureStatus = SignatureStatus.Captured;
                this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: Signature uploaded.");
                return ResultType.Completed;
            }
            finally
            {
                this.Log.WriteTrace("FenviLin.CaptureAndUploadSignature: Finished.");
            }
        }

        /// <summary>
        /// Finalizes transaction execution.
        /// </summary>
        /// <param name="returnReply">Reference to the return reply object.</param>
        /// <param name="statusUpdate">Status update callback object.</param>
        private void FinalizeTransaction(CallbackAsTask<DeviceTransactionReply> returnReply, CallbackAsTask<string> statusUpdate)
        {
            this.Log.WriteTrace("FenviLin.ProcessTransaction: NoTransactionInProgress.Set.");
            // NoTransactionInProgress is set before the transaction lock is released.
            this.NoTransactionInProgress.Set();

            // Reset deferred amounts
            this.DeferredAmounts.Reset();

            // Disposes both callback wrappers, so they must not be used after this call.
            returnReply.Dispose();
            statusUpdate.Dispose();

            this.Log.WriteTrace("FenviLin.ProcessTransaction: _deviceProcessTransactionLock Unlocked.");
            try
            {
                // Monitor.Exit throws if the calling thread does not hold the lock. That exception
                // is only logged, so cleanup never fails the caller.
                Monitor.Exit(this._deviceProcessTransactionLock);
            }
            catch (Exception ex)
            {
                this.Log.WriteTrace("FenviLin.ProcessTransaction: Monitor.Exit(_deviceProcessTransactionLock) exception:" + Environment.NewLine + ex);
            }
        }
    }
}
