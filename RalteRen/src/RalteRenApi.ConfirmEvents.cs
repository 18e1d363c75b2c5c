/*
 * Drives the customer-confirmation steps of a card transaction on the device: confirming card
 * presence for keyed entry, confirming surcharges and convenience fees, confirming the total,
 * reacting to invalid PINs, and showing status around submission. Each handler takes the
 * transaction and card data and shows forms or lines on the device. It then turns the customer's
 * ConfirmStatus into a ResultType: Completed, or a Cancelled, Rejected or failure code carrying a
 * POS message. Shared state lives in TransactionContext and is read or written under
 * TransactionContextLock, and TerminatePreviousTransaction resets its events and status before a
 * new transaction. For full EMV cards the total is confirmed by the device's own sequence, and the
 * outcome is read back from TransactionContext after the authorization request event is awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using FenviLin;

namespace RalteRen
{
    /// <summary>
    /// Interfaces with an RalteRen device.
    /// </summary>
    public partial class RalteRenApi : DeviceBase, IDisposable
    {
        #region --- Private members ---

        /// <summary>
        /// Looks up the config entry with matching group and index and returns the single character
        /// at offset as a string. For value "ABC", offset 1 gives "B" and offset 3 gives null. A
        /// missing entry or a null value also gives null.
        /// </summary>
        private static string GetConfigStringValue(
            IEnumerable<ConfigParameter> deviceConfigParams,
            int group,
            int index,
            int offset)
        {
            ConfigParameter param =
                deviceConfigParams.FirstOrDefault(param1 => param1.Group == group && param1.Index == index);

            if (param == null)
                return null;

            string cfgValue = param.Value;

            // Note: The offset 'out of range' check below is included here only to return 'null' instead of throwing
            // an exception in case errors occur in the device.ini file.
            return (cfgValue != null && offset < cfgValue.Length) ? cfgValue.Substring(offset, 1) : null;
        }

        /// <summary>
        /// Waits for the card from the earlier transaction to be removed, then clears the
        /// transaction events and state so the next transaction starts from known values. If the
        /// wait does not complete, its result is returned and nothing is reset.
        /// </summary>
        private ResultType TerminatePreviousTransaction()
        {
            Log.WriteTrace("FenviLin.TerminatePreviousTransaction: WaitForCardRemoval.",
                Logger.RecordType.Trace);
            ResultType rt = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);

            if (rt.IsNotCompleted)
                return rt;

            // From here, we can continue with the new transaction
            lock (TransactionContextLock)
            {
                // All resets happen inside one lock so they take effect as a single step for other
                // code taking TransactionContextLock. TotalConfirmStatus goes back to Accepted,
                // which GetConfirmResponseEmv returns unless a confirm event changes it.
                TransactionContext.CardRemovedEvent.Reset();
                TransactionContext.AuthConfirmEvent.Reset();
                TransactionContext.AuthRequestOrError.Reset();
                TransactionContext.TxnInitFinished.Reset();
                TransactionContext.State.CardStatus = CardStatusType.NotInserted;
                TransactionContext.ReadCardExitType = ReadCardExitType.UnknownFailure;
                TransactionContext.TotalConfirmStatus = ConfirmStatus.Accepted;
            }

            return ResultType.Completed;
        }

        /// <summary>
        /// Asks the customer to confirm the card is physically present, but only for keyed entry,
        /// when KeyedEntryResponse exists. Yes and No both complete and record the answer in
        /// IsCardPresent, while Cancel reports a customer cancellation.
        /// </summary>
        private ResultType OnConfirmCardPresent(TransactionData txnData, CardData cardData)
        {
            if (cardData.KeyedEntryResponse == null)
                return ResultType.Completed;

            var locale = txnData.SelectedLocale;
            // We use Yes/No because Ok/Cancel are used by the PIN entry forms.
            ConfirmResponse response = ConfirmUsingForms(locale.FormCancelYesNoAsk, locale.ConfirmCardPresent, true, locale);
            ResultType rt;

            // A failed form call is returned as is, before the confirm status is looked at.
            if (response.Result.IsNotCompleted)
                return response.Result;

            switch (response.ConfirmStatus)
            {
                case ConfirmStatus.Accepted:
                    cardData.KeyedEntryResponse.IsCardPresent = true;
                    return ResultType.Completed;

                case ConfirmStatus.Declined:
                    cardData.KeyedEntryResponse.IsCardPresent = false;
                    return ResultType.Completed;

                // Cancel updates the POS, shows the cancelled screen with a delay and returns
                // Cancelled. If the status screen itself fails, that failure is returned instead.
                case ConfirmStatus.Cancelled:
                    txnData.StatusUpdate.Invoke(locale.PosTransactionCancelledByCustomer);
                    rt = ShowStatusAndDelay(locale.FormSeveralLines, locale.TransactionCancelled, locale);
                    return rt.IsCompleted ? 
                        new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByCustomer } : rt;
            }

            // Any other status, such as a timeout, is reported as an internal failure after the
            // same cancelled screen.
            txnData.StatusUpdate.Invoke(locale.PosTransactionError);
            rt = ShowStatusAndDelay(locale.FormSeveralLines, locale.TransactionCancelled, locale);
            return rt.IsCompleted ? new ResultType { Code = CommandStatusType.InternalFailure, Message = locale.TransactionError } : rt;
        }

        /// <summary>
        /// Confirms the surcharge only when the transaction has one, passing the surcharge-specific
        /// rejection texts. Otherwise it completes without showing anything.
        /// </summary>
        private ResultType OnConfirmSurchargeEvent(TransactionData txnData, CardData cardData)
        {
            return txnData.HasSurcharge ? ConfirmCharge(txnData, cardData, txnData.TotalSurcharge,
                txnData.ChargeName, txnData.ChargeMessage,
                txnData.SelectedLocale.SurchargeRejected, txnData.SelectedLocale.PosSurchargeRejected) :
                ResultType.Completed;
        }

        /// <summary>
        /// Confirms the convenience fee when present. Trailing colons are removed from the charge
        /// name before it goes into the rejection texts, so "Fee:" becomes "Fee" in both messages.
        /// </summary>
        private ResultType OnConfirmConvenienceFeeEvent(TransactionData txnData, CardData cardData)
        {
            if (!txnData.HasConvFee)
                return ResultType.Completed;

            string chargeName = txnData.ChargeName;

            if (chargeName != null && chargeName.EndsWith(":"))
                chargeName = chargeName.TrimEnd(':');

            return ConfirmCharge(
                txnData, cardData, txnData.TotalConvFee, chargeName, txnData.ChargeMessage,
                string.Format(txnData.SelectedLocale.ConvFeeRejected, chargeName),
                string.Format(txnData.SelectedLocale.PosConvFeeRejected, chargeName));
        }

        /// <summary>
        /// Shows the charge as a line item and asks Yes/No. Yes completes; No sends
        /// rejectionPosMessage to the POS, shows rejectionDeviceMessage and returns Cancelled;
        /// Cancel reports a customer cancellation; other statuses map to an internal failure. Line
        /// items are cleared first, so a failed clear returns before the name is checked.
        /// </summary>
        private ResultType ConfirmCharge(
            TransactionData txnData, CardData cardData,
            decimal chargeAmount, string chargeName, string chargeMessage,
            string rejectionDeviceMessage, string rejectionPosMessage)
        {
            var locale = txnData.SelectedLocale;
            List<LineItem> lineItems;
            ConfirmResponse response;
            ResultType rt = SoftReset(SoftResetType.ClearLineItem);

            if (rt.IsNotCompleted)
                return rt;

            if (chargeName == null)
                return new ResultType { Code = CommandStatusType.InvalidRequest, Message = "The provided name of the charge is null" };

            // Trailing colons are stripped so exactly one is added back below. For name
            // "Surcharge" and amount 1.5, the line reads "Surcharge:" on the left and "$1.50" on
            // the right.
            if (chargeName.EndsWith(":"))
                chargeName = chargeName.TrimEnd(':');

            lineItems = new List<LineItem>
            {
                new LineItem { Left = chargeName + ":", Right = $"${chargeAmount:F2}" }
            };

            // A message wider than the device screen is dropped rather than shown cut off. An
            // empty or null message adds neither the separator nor a text line.
            if (chargeMessage?.Length > RalteRenConfig.DeviceScreen.Width)
                chargeMessage = null;

            if (!string.IsNullOrEmpty(chargeMessage))
            {
                lineItems.Add(new LineItem { Right = "---------" });
                lineItems.Add(new LineItem { Left = null, Right = chargeMessage });
            }

            rt = DisplayLines(lineItems.ToArray());

            if (rt.IsNotCompleted)
                return rt;

            // The third argument is true when there is no card data, or the card is QuickChip or
            // contactless.
            response = ConfirmUsingForms(locale.FormCancelYesNoAsk,
                string.Format(locale.ConfirmCharge, chargeName),
                cardData == null || cardData.IsQuickChip || cardData.PosEntryMode.IsContactless(), locale);
            rt = response.Result;

            if (rt.IsNotCompleted)
                return response.Result;

            switch (response.ConfirmStatus)
            {
                case ConfirmStatus.Accepted:
                    return ResultType.Completed;

                case ConfirmStatus.Declined:
                    txnData.StatusUpdate.Invoke(rejectionPosMessage);
                    rt = ShowStatusAndDelay(locale.FormSeveralLines, rejectionDeviceMessage, locale);
                    return rt.IsCompleted
                        ? new ResultType { Code = CommandStatusType.Cancelled, Message = rejectionPosMessage }
                        : rt;

                case ConfirmStatus.Cancelled:
                    txnData.StatusUpdate.Invoke(locale.PosTransactionCancelledByCustomer);
                    rt = ShowStatusAndDelay(locale.FormSeveralLines, locale.TransactionCancelled, locale);
                    return rt.IsCompleted
                        ? new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByCustomer }
                        : rt;
            }

            txnData.StatusUpdate.Invoke(locale.PosTransactionError);
            rt = ShowStatusAndDelay(locale.FormSeveralLines, locale.TransactionCancelled, locale);
            return rt.IsCompleted
                ? new ResultType { Code = CommandStatusType.InternalFailure, Message = locale.TransactionError }
                : rt;
        }

        /// <summary>
        /// Confirms the total amount and records the outcome in
        /// TransactionContext.TotalConfirmStatus. Swiped, keyed, contactless and QuickChip contact
        /// cards get a form prompt here. Other entry modes, including full contact EMV and Unknown,
        /// run ConfirmTotalAmountEmvSequence on the device. Accepted completes, the two cancel
        /// statuses give their cancel codes, and Declined, CardRemoved, Timeout and any other
        /// status give Rejected.
        /// </summary>
        private ResultType OnConfirmTotalEvent(TransactionData txnData, CardData cardData)
        {
            var locale = txnData.SelectedLocale;
            ConfirmResponse response;
            ConfirmStatus confirmStatus;
            CardSource cardSource;
            ResultType rt;

            // With deferred amounts, the list or charges is put on the card read screen before
            // confirming.
            if (txnData.IsDeferredAmounts)
            {
                rt = SetListOrChargesOnCardReadScreen(txnData);

                if (rt.IsNotCompleted)
                    return rt;
            }

            cardSource = GetPosEntryMode(cardData.PosEntryMode);

            // && binds tighter than ||, so contact EMV takes this branch only when it is
            // QuickChip.
            if (cardSource == CardSource.Msr ||
                cardSource == CardSource.ContactlessMsd ||
                cardSource == CardSource.ContactlessEmv ||
                cardSource == CardSource.Keyed ||
                cardSource == CardSource.ContactEmv && cardData.IsQuickChip)
            {
                // Run the QuickChip confirm total sequence if instructed to
                var txnConfig = Config.TransConfig;

                // The prompt is skipped with Completed unless all of these hold: confirm total is
                // requested, the total is non-zero, contactless cards have CtlsConfirmTotal on,
                // and QuickChip cards have QuickChipConfirmTotal on. An offline chip decline also
                // skips it. For example, a contactless card with CtlsConfirmTotal off completes
                // here with no prompt and no change to TotalConfirmStatus.
                if (!(
                    txnData.IsConfirmTotal &&
                    (txnData.TotalAmount != decimal.Zero) &&
                    (!cardData.PosEntryMode.IsContactless() || txnConfig.CtlsConfirmTotal) &&
                    (!cardData.IsQuickChip || txnConfig.QuickChipConfirmTotal)) ||
                    cardData.IsOfflineChipDecline)
                    return ResultType.Completed;

                response = ConfirmUsingForms(
                    locale.FormConfirmAmount, locale.ConfirmTotalPrompt, cardData.IsQuickChip, locale);
                confirmStatus = response.ConfirmStatus;

                // On No or Cancel, a status screen is shown before the status is mapped below. A
                // failure of that screen is returned instead.
                if (confirmStatus == ConfirmStatus.Declined || confirmStatus == ConfirmStatus.Cancelled)
                {
                    rt = ShowStatusAndDelay(
                        locale.FormSeveralLines,
                        confirmStatus == ConfirmStatus.Declined ? locale.TotalRejected : locale.TransactionCancelled,
                        locale);

                    if (rt.IsNotCompleted)
                        return rt;
                }
            }
            else
            {
                // Run full EMV sequence
                response = ConfirmTotalAmountEmvSequence(txnData, cardData, locale);
                // Read after the device sequence so the offline decline and approval flags reflect
                // the EMV tags that sequence produced.
                SetCardDataOfflineChipIndicators(cardData);
            }

            // A failed response returns here, before TotalConfirmStatus is updated.
            rt = response.Result;

            if (rt.IsNotCompleted)
                return response.Result;

            confirmStatus = response.ConfirmStatus;
            TransactionContext.TotalConfirmStatus = confirmStatus;
            Log.Write($"Total amount confirmation status: {confirmStatus}", Logger.RecordType.Information);

            switch (confirmStatus)
            {
                case ConfirmStatus.Accepted:
                    return ResultType.Completed;

                case ConfirmStatus.Declined:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosTotalRejected };

                case ConfirmStatus.Cancelled:
                    return new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByCustomer };

                case ConfirmStatus.CancelledByAttendant:
                    return new ResultType { Code = CommandStatusType.CancelledByAttendant, Message = locale.PosTransactionCancelledByAttendant };

                case ConfirmStatus.CardRemoved:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosCardRemoved };

                case ConfirmStatus.Timeout:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosTimeoutError };
            }

            return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosTransactionError };
        }

        /// <summary>
        /// Sets the offline chip decline and approval flags from the EMV tags in the context. Tag
        /// 8A counts only when it holds exactly two bytes: "Z1" marks an offline decline and "Y1"
        /// an offline approval, and "Z3" and "Y3" also count, but only for non-QuickChip cards. Tag
        /// 9F27 counts only when it holds one byte. When present it overwrites both flags, setting
        /// them from CID.IsAAC and IsTC for non-QuickChip cards and clearing them for QuickChip.
        /// </summary>
        private void SetCardDataOfflineChipIndicators(CardData cardData)
        {
            Parameter? param1;

            lock (TransactionContextLock)
            {
                // Only the lookup is done under the lock; the parameter value is inspected after
                // the lock is released.
                param1 = TransactionContext.EmvTags.GetParameter("8A");
            }

            if (param1 != null)
            {
                var tempValue = param1.Value as byte[];

                if (tempValue?.Length == 2)
                {
                    string arc = Encoding.ASCII.GetString((byte[])param1.Value);

                    cardData.IsOfflineChipDecline = arc == "Z1" || !cardData.IsQuickChip && arc == "Z3";
                    cardData.IsOfflineChipApproval = arc == "Y1" || !cardData.IsQuickChip && arc == "Y3";
                }
            }

            Parameter? param2;

            lock (TransactionContextLock)
            {
                param2 = TransactionContext.EmvTags.GetParameter("9F27");
            }

            if (param2 != null)
            {
                if (param2.Value is byte[] tag9F27 && tag9F27.Length == 1)
                {
                    var cid = new CID(tag9F27[0]);

                    cardData.IsOfflineChipDecline = cid.IsAAC && !cardData.IsQuickChip;
                    cardData.IsOfflineChipApproval = cid.IsTC && !cardData.IsQuickChip;
                }
            }
        }

        /// <summary>
        /// Maps the entry mode to a card source. Any mode not listed becomes Unknown, which
        /// OnConfirmTotalEvent sends down the EMV sequence.
        /// </summary>
        private static CardSource GetPosEntryMode(CardEntryMode posEntryModeCode)
        {
            switch (posEntryModeCode)
            {
                case CardEntryMode.ContactEmv:
                    return CardSource.ContactEmv;

                case CardEntryMode.ContactlessEmv:
                    return CardSource.ContactlessEmv;

                case CardEntryMode.ContactlessMsd:
                    return CardSource.ContactlessMsd;

                case CardEntryMode.Keyed:
                    return CardSource.Keyed;

                case CardEntryMode.Msr:
                    return CardSource.Msr;

                default:
                    return CardSource.Unknown;
            }
        }

        /// <summary>
        /// Runs the device side of the EMV total confirmation in order: set the payment type, set
        /// user variable "25" to the processing text, set the amount, wait for card removal on some
        /// refunds, then wait for the authorization request or error. After each device call, the
        /// card-removed exit is checked before the call's own result. So a removed card reports
        /// Cancelled with the card-removed message even if the call also failed.
        /// </summary>
        private ConfirmResponse ConfirmTotalAmountEmvSequence(
            TransactionData txnData, CardData cardData, Locale locale)
        {
            // Forces the payment type derived from the detected card type.
            ResultType rt = SetPaymentType(
                CardTypeToPaymentType(cardData.DetectedCardType), ForcePaymentType.Unconditional, null);

            if (TransactionContext.ReadCardExitType == ReadCardExitType.CardRemoved)
            {
                Log.Write("ConfirmAmountEmvSequence: Error. Card removed while setting payment type.", Logger.RecordType.Error);
                return new ConfirmResponse() { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosCardRemoved } };
            }

            if (rt.IsNotCompleted)
            {
                Log.Write($"ConfirmAmountEmvSequence: Error. Failed to set the payment type. {rt}", Logger.RecordType.Error);
                return new ConfirmResponse()
                {
                    Result = new ResultType { Code = rt.Code, Message = $"Failed to set the card type. {rt.Message}" }
                };
            }

            rt = SetVariable("25", locale.ProcessingTransaction);

            if (TransactionContext.ReadCardExitType == ReadCardExitType.CardRemoved)
            {
                Log.Write(
                    "ConfirmAmountEmvSequence: Error. Card removed while setting transaction status variable '25'.",
                    Logger.RecordType.Error);
                return new ConfirmResponse() { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosCardRemoved } };
            }

            if (rt.IsNotCompleted)
            {
                Log.Write(
                    $"ConfirmAmountEmvSequence: Error. Failed to set the transaction status user variable '25'. {rt}",
                    Logger.RecordType.Error);
                return new ConfirmResponse()
                {
                    Result = new ResultType { Code = rt.Code, Message = $"Failed to set the transaction status. {rt.Message}" }
                };
            }

            Log.WriteTrace("RalteRenApi.ConfirmAmountEmvSequence: SetAmount.", Logger.RecordType.Trace);
            // For a 25.00 total with 5.00 cashback, 20.00 and 5.00 are sent. A null cashback
            // subtracts nothing and is passed as null.
            rt = SetAmount(

                // Set the Amount without the cashback above. The UPP will add it itself.
                // displaying it together with the main Amount that was set.
                txnData.TotalAmount - (txnData.CashbackAmount ?? 0m),
                txnData.CashbackAmount);
            // Note: for refunds ('credit') we don't return due to the CardRemoved status.
            if (txnData.TransactionType != "credit" && TransactionContext.ReadCardExitType == ReadCardExitType.CardRemoved)
            {
                Log.Write("ConfirmAmountEmvSequence: Error. Card removed while setting the transaction amount.", Logger.RecordType.Error);
                return new ConfirmResponse() { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosCardRemoved } };
            }

            if (rt.IsNotCompleted)
            {
                Log.Write($"ConfirmAmountEmvSequence: Error. Failed to set the transaction amount. {rt}", Logger.RecordType.Error);
                return new ConfirmResponse() { Result = rt };
            }

            // Debit cards use the debit refund flag, and every other card type uses the credit
            // one.
            bool isEmvFullRefundFlowOnCard = cardData.DetectedCardType == CardType.Debit
                ? txnData.IsFullEmvRefundFlowOnDebit
                : txnData.IsFullEmvRefundFlowOnCredit;

            // For a refund ("credit") without the full EMV refund flow, the sequence waits here
            // for the card to be taken out. A CardRemoved total status set meanwhile becomes
            // Accepted, so the removal is not mapped to Rejected later.
            if (txnData.TransactionType == "credit" && !isEmvFullRefundFlowOnCard)
            {
                // Wait for card removal so PerformTransaction can proceed
                rt = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);

                if (rt.IsNotCompleted)
                    return new ConfirmResponse() { Result = rt };

                lock (TransactionContextLock)
                {
                    if (TransactionContext.TotalConfirmStatus == ConfirmStatus.CardRemoved)
                        TransactionContext.TotalConfirmStatus = ConfirmStatus.Accepted;
                }
            }

            // Wait for the authorization request after confirming total amount
            WaitForEvent(TransactionContext.AuthRequestOrError, "TransactionContext.AuthRequestOrError");

            // The connection is checked after the wait; a lost link returns ConnectionLost instead
            // of reading the context.
            if (!Comm.IsConnected || IsConnectionError)
            {
                Log.Write(
                    "ConfirmAmountEmvSequence: Error. Connection lost while waiting for authorization response from " +
                    "the device.", Logger.RecordType.Error);
                return new ConfirmResponse()
                {
                    Result = new ResultType { Code = CommandStatusType.ConnectionLost, Message = locale.PosDeviceConnectionLost }
                };
            }

            return GetConfirmResponseEmv(txnData.StatusUpdate, locale);
        }

        /// <summary>
        /// Debit and the two EBT types map to their own payment types; every other card type is
        /// sent as Credit.
        /// </summary>
        private static PaymentType CardTypeToPaymentType(CardType cardType)
        {
            switch (cardType)
            {
                case CardType.Debit:
                    return PaymentType.Debit;

                case CardType.EbtFood:
                    return PaymentType.EbtFoodStamps;

                case CardType.EbtCash:
                    return PaymentType.EbtCash;

                default:
                    return PaymentType.Credit;
            }
        }

        /// <summary>
        /// Turns the device's read-card exit into a confirm response. For a timeout or invalid card
        /// data, it tells the POS to remove the card, waits for removal, shows the PIN timeout text
        /// on the device (timeout only), and returns Rejected with the POS text. Any other exit
        /// returns Completed with TotalConfirmStatus as set by the confirm event.
        /// </summary>
        private ConfirmResponse GetConfirmResponseEmv(
            CallbackAsTask<string> statusUpdate, Locale locale)
        {
            string posErrText;
            string deviceErrText = null;
            ConfirmStatus confirmStatus;
            ReadCardExitType readCardExitType;

            lock (TransactionContextLock)
            {
                readCardExitType = TransactionContext.ReadCardExitType;
            }

            switch (readCardExitType)
            {
                case ReadCardExitType.Timeout:
                    posErrText = locale.PosPinEntryTimeout;
                    deviceErrText = locale.PinEntryTimeout;
                    confirmStatus = ConfirmStatus.Timeout;
                    break;

                case ReadCardExitType.CardDataInvalid:
                    posErrText = locale.PosBadCard;
                    confirmStatus = ConfirmStatus.Error;
                    break;

                default:
                    // Return the confirm status from the HAL's confirm event
                    lock (TransactionContextLock)
                    {
                        confirmStatus = TransactionContext.TotalConfirmStatus;
                    }

                    return new ConfirmResponse() { Result = ResultType.Completed, ConfirmStatus = confirmStatus };
            }

            statusUpdate.Invoke(locale.PosRemoveCard);
            Log.Write($"GetConfirmResponse: Error. {posErrText}.", Logger.RecordType.Error);
            ResultType rt = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);

            // If waiting for removal fails, that failure is returned together with the mapped
            // status.
            if (rt.IsNotCompleted)
                return new ConfirmResponse() { Result = rt, ConfirmStatus = confirmStatus };

            if (!string.IsNullOrEmpty(deviceErrText))
            {
                rt = ShowStatus(locale.FormSingleLine, deviceErrText, locale);

                if (rt.IsNotCompleted)
                    return new ConfirmResponse() { Result = rt, ConfirmStatus = confirmStatus };
            }

            return new ConfirmResponse() { Result = new ResultType { Code = CommandStatusType.Rejected, Message = posErrText }, ConfirmStatus = confirmStatus };
        }

        /// <summary>
        /// Shows the form with prompt "309" when a transaction is submitted. It skips this and
        /// completes for non-refund contact EMV cards that are not QuickChip, and for contactless
        /// EMV cards whose processing message was not overridden.
        /// </summary>
        private ResultType OnSubmitTransactionEvent(TransactionData txnData, CardData cardData)
        {
            bool ctlsProcessingMessageOverridden;

            lock (TransactionContextLock)
            {
                ctlsProcessingMessageOverridden = TransactionContext.ProcessingMessageOverriden;
            }

            Locale locale = txnData.SelectedLocale;

            // The two && groups are tested separately and joined by ||. ProcessingMessageOverriden
            // is set by OnWaitForDeferredAmounts.
            if (
                cardData.PosEntryMode == CardEntryMode.ContactEmv &&
                txnData.TransactionType != "credit" &&
                !cardData.IsQuickChip ||
                cardData.PosEntryMode == CardEntryMode.ContactlessEmv && !ctlsProcessingMessageOverridden)
                return ResultType.Completed;

            Log.Write($"DisplayForm: {locale.FormSeveralLines}; 309", Logger.RecordType.Information);
            // QuickChip and refund flows ask for the form to be sent immediately.
            bool sendFormNow = cardData.IsQuickChip || txnData.TransactionType == "credit";
            DisplayFormResponse r = DisplayForm(locale.FormSeveralLines, false, sendFormNow,
                locale, new FormElement(FormElementType.Text, "PROMPTLINE1", "309"));
            return r.Result;
        }

        /// <summary>
        /// Reacts to a wrong PIN, doing nothing when there is no card entry data. Contactless EMV
        /// ends the transaction as declined with a zero amount. Contact shows deviceMessage, after
        /// an error tone if configured, and a delay follows when that step completed.
        /// </summary>
        private ResultType OnInvalidPinEvent(
            TransactionData txnData, CardData cardData, string deviceMessage, bool isLastTry = false, bool isDeclined = false)
        {
            if (cardData?.CardEntryData == null)
                return ResultType.Completed;

            var locale = txnData.SelectedLocale;
            ResultType rt;

            // In contactless, terminate the transaction. The emv kernel doesn't behave well otherwise and
            // questions might be displayed on the device after getting the transaction result.
            if (cardData.PosEntryMode == CardEntryMode.ContactlessEmv)
            {
                rt = TransactionCompletion(txnData, cardData, TransactionResult.Declined, 0.00M, 
                    new List<Parameter>() { new Parameter("1011", new byte[] { 0x35, 0x35 }) }).Result;
            }
            // However, in contact we don't have to stop - more try might follow
            else
            {
                rt = ResultType.Completed;

                if (Config.TransConfig.IsSoundOnTransactionResult)
                    rt = SoundTone(ToneType.Error, 0);

                if (rt.IsCompleted)
                    rt = ShowStatus(locale.FormSingleLine, deviceMessage, locale);
            }

            if (rt.IsCompleted)
                Delay(Config.TransConfig.DelayAfterInvalidPinEntry, "DelayAfterInvalidPinEntry");

            // When declined, the declined message is shown and held for the same delay; a failure
            // returns at once.
            if (isDeclined)
            {
                rt = ShowStatus(locale.FormSingleLine, locale.DeclinedMessage, locale);

                if (rt.IsNotCompleted)
                    return rt;

                Delay(Config.TransConfig.DelayAfterInvalidPinEntry, "DelayAfterInvalidPinEntry");
            }

            // Contact entry, and contactless before the last try, return the earlier step's result
            // here as it stands. On the last contactless try, deviceMessage is shown after the
            // completion and held for the delay.
            if (cardData.PosEntryMode != CardEntryMode.ContactlessEmv || !isLastTry)
                return rt;

            rt = ShowStatus(locale.FormSingleLine, deviceMessage, locale);

            if (rt.IsNotCompleted)
                return rt;

            Delay(Config.TransConfig.DelayAfterInvalidPinEntry, "DelayAfterInvalidPinEntry");
            return ResultType.Completed;
        }

        /// <summary>
        /// While waiting for deferred amounts, shows the wait-for-cashier text for contactless,
        /// swiped, keyed and QuickChip cards. Full contact EMV and missing card data complete
        /// without display. Setting ProcessingMessageOverriden makes OnSubmitTransactionEvent show
        /// its form for contactless EMV later.
        /// </summary>
        private ResultType OnWaitForDeferredAmounts(TransactionData txnData, CardData cardData)
        {
            if (cardData == null || cardData.PosEntryMode == CardEntryMode.ContactEmv && !cardData.IsQuickChip)
                return ResultType.Completed;

            var locale = txnData.SelectedLocale;
            lock (TransactionContextLock)
            {
                TransactionContext.ProcessingMessageOverriden = true;
            }

            return ShowStatus(locale.FormSingleLine, locale.WaitCashier, locale);
        }
        #endregion --- Private members ---
    }
}
