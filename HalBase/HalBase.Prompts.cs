/*
 * Runs the prompt and amount-collection steps of a card transaction on the PIN entry device:
 * cashback, address, ZIP, deferred amounts from the cashier stand, the quick chip ready step, and
 * surcharge lookup and confirmation. Most steps share one shape. They return Completed early when
 * configuration or transaction flags rule them out, push a localized status text through
 * txnData.StatusUpdate, and announce the step with DeviceApi.OnTransactionEvent. They then collect
 * data from the device, stand or server, store it on the HalTransactionData, and report a changed
 * amount with DeviceApi.OnUpdatedTotal. In most steps a non-completed result is logged and passed
 * to DeviceApi.OnTransactionResult with a localized error message, and the step returns whatever
 * that call returns. Surcharge work is split: StartSurchargeTask starts GetSurchargeAmount on a
 * background task kept in txnData.TaskGetSurcharge, and ConfirmSurcharge later blocks on that task
 * before showing the acceptance dialog.
 */
using System;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using TaldeTo;
using NorlaZa;

namespace FenviLin {
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable {
        /// <summary>
        /// The method provides the logic behind the asking for the cashback amount on the PIN entry device.
        /// Cashback is a part of the purchase and thus increases the bill total amount. As well it is a part of 
        /// the tip calculation basis.
        /// </summary>
        private ResultType GetCashback(HalTransactionData txnData, CardData cardData = null) {
            // cardData doubles as a phase marker. Null means the call comes before card entry and
            // non-null means after it. The guard below uses this so that, for a given
            // configuration, at most one of the two calls prompts.
            var decline = cardData != null; // the cashback is entered after the card entry step.

            // The prompt runs only when every clause holds. Before card entry it needs
            // CashbackBeforeCardEntry. After card entry it needs that setting off, the card's
            // PromptForCashback, a non-contactless entry, and QuickChipCashback for a quick chip
            // card. A health card (IsHealthCard true) never prompts, while a null IiasAmounts
            // passes. Example: with CashbackBeforeCardEntry true, the call without card data
            // prompts and the call with card data is skipped. An already set CashbackAmount skips
            // both calls.
            if (txnData.IsCashbackEnabled &&
                !txnData.CashbackAmount.HasValue &&
                (decline || Config.ProcessorConfig.CashbackBeforeCardEntry) &&
                (!decline || cardData.PromptForCashback) &&
                (!decline || !Config.ProcessorConfig.CashbackBeforeCardEntry) &&
                (!decline || !cardData.PosEntryMode.IsContactless()) &&
                txnData.IiasAmounts?.IsHealthCard != true &&
                (!(decline && cardData.IsQuickChip) || Config.TransConfig.QuickChipCashback)) {
            }
            else {
                // A skip is not an error: it returns Completed, the same result as a successful
                // entry.
                Log.Write(decline ? "GetCashback: Cashback entry after the card entry skipped." : "GetCashback: Cashback entry before the card entry skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }

            // When cashback is enabled and Cashback amount is not defined yet (such as from e2e-transaction),
            // then the request for entering the cashback amount on the device is done.
            var locale = txnData.SelectedLocale;
            txnData.StatusUpdate.Invoke(locale.PosCashbackEntry);
            Log.WriteTrace("FenviLin.GetCashback: OnTransactionEvent. GetCashbackBegin.", Logger.RecordType.Trace);
            // The Begin event precedes the device request. If the event fails, the device is never
            // asked for the amount and the failure is reported under GetCashbackBegin.
            var res = DeviceApi.OnTransactionEvent(TransactionStep.GetCashbackBegin, txnData, cardData);
            if (res.IsNotCompleted) {
                Log.Write("GetCashback: Error. Cashback entry has failed. " + res, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.GetCashback: OnTransactionResult. GetCashback.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.GetCashbackBegin, res, GetDeviceErrorMessage(res.Code, locale), txnData);
            }

            Log.WriteTrace("FenviLin.ProcessTransaction: GetCashback.", Logger.RecordType.Trace);
            // Failures of the device request itself are reported under GetCashbackEnd, so the step
            // passed to OnTransactionResult shows which half failed.
            var response = DeviceApi.GetCashback(txnData);
            var ret = response.Result;
            if (ret.IsNotCompleted) {
                Log.Write("GetCashback: Error. Cashback entry failed. " + ret, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.GetTip: OnTransactionResult. GetCashback.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.GetCashbackEnd, ret, GetDeviceErrorMessage(ret.Code, locale), txnData);
            }

            Log.Write($"GetCashback: Cashback entry before the card entry result: {(txnData.CashbackAmount == null ? "Null" : txnData.CashbackAmount.Value.ToString("C"))}", Logger.RecordType.Information);

            // The cashback amount is saved into the transaction object.
            var cashback = response.Amount;
            // A zero entry leaves CashbackAmount unset and skips OnUpdatedTotal, because nothing
            // was added to the total; the method still returns Completed.
            if (cashback == 0) {
                Log.Write("GetCashback: Entered cashback is: $0.00.", Logger.RecordType.Information);
                return ResultType.Completed;
            }

            // The amount is stored before OnUpdatedTotal so that call already sees the new
            // cashback on txnData.
            txnData.CashbackAmount = cashback;

            // Get merchant's confirmation about the entered amount and update it on his side
            Log.WriteTrace("FenviLin.GetCashback: ProcessUpdatedTotal. GetCashback.", Logger.RecordType.Trace);
            // This call passes the card data, while the deferred-amount and surcharge steps pass
            // null to OnUpdatedTotal.
            ret = DeviceApi.OnUpdatedTotal(TransactionStep.GetCashbackEnd, txnData, cardData);
            if (ret.IsNotCompleted) {
                Log.Write("GetCashback: Error. Tip entry failed. " + ret, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.GetCashback: OnTransactionResult. GetCashback.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.GetCashbackEnd, ret, GetDeviceErrorMessage(ret.Code, locale), txnData);
            }

            Log.Write($"GetCashback: Entered cashback is: {cashback:C}", Logger.RecordType.Information);
            return ResultType.Completed; // GetCashback done.
        }

        /// <summary>
        /// The method provides the logic behind the asking for the address on the PIN entry device.
        /// </summary>
        private ResultType GetAddress(HalTransactionData txnData, CardData cardData) {
            // When address validation is enabled and Address amount is not defined yet,
            // then the request for entering the address amount on the device is done.
            if (!txnData.IsAddressPrompt)
                return ResultType.Completed;

            // Only IsAddressPrompt gates the prompt; an Address already on txnData does not skip
            // it.
            var locale = txnData.SelectedLocale;
            txnData.StatusUpdate.Invoke(locale.PosAddressEntry);

            Log.WriteTrace("FenviLin.GetAddress: OnTransactionEvent. AddressBegin.", Logger.RecordType.Trace);
            // If the Begin event fails, the device is never asked and the failure is reported
            // under AddressBegin.
            var res = DeviceApi.OnTransactionEvent(TransactionStep.AddressBegin, txnData, cardData);
            if (res.IsNotCompleted) {
                Log.Write("GetAddress: Error. Address entry has failed. " + res, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.GetAddress: OnTransactionResult. AddressBegin.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.AddressBegin, res, GetDeviceErrorMessage(res.Code, locale), txnData);
            }

            // Request the address from device
            var response = DeviceApi.GetAddress(txnData);
            // Device request failures are reported under AddressEnd, the same step used when the
            // closing event fails.
            var ret = response.Result;
            if (ret.IsNotCompleted) {
                Log.Write("GetAddress: Error. Address entry failed. " + ret, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.GetAddress: OnTransactionResult. AddressEnd.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.AddressEnd, ret, GetDeviceErrorMessage(ret.Code, locale), txnData);
            }

            // Null or empty device data keeps any earlier Address instead of clearing it, so the
            // log line below reflects the value actually kept.
            if (!String.IsNullOrEmpty(response.Data))
                txnData.Address = response.Data;

            Log.Write(!String.IsNullOrEmpty(txnData.Address) ? "FenviLin.GetAddress: Address entered." : "FenviLin.GetAddress: Address not entered.", Logger.RecordType.Information);

            Log.WriteTrace("FenviLin.GetAddress: OnTransactionEvent. AddressEnd.", Logger.RecordType.Trace);
            // The AddressEnd event is sent only after the address has been stored on txnData.
            res = DeviceApi.OnTransactionEvent(TransactionStep.AddressEnd, txnData, cardData);
            if (res.IsCompleted)
                return ResultType.Completed; // GetAddress done.

            Log.Write("GetAddress: Error. Address entry has failed. " + res, Logger.RecordType.Error);
            Log.WriteTrace("FenviLin.GetAddress: OnTransactionResult. AddressEnd.", Logger.RecordType.Trace);
            return DeviceApi.OnTransactionResult(TransactionStep.AddressEnd, res, GetDeviceErrorMessage(res.Code, locale), txnData);
        }

        /// <summary>
        /// The method provides the logic behind the asking for the ZIP code on the PIN entry device.
        /// </summary>
        private ResultType GetZip(HalTransactionData txnData, CardData cardData) {
            // When ZIP validation is enabled and ZIP amount is not defined yet,
            // then the request for entering the ZIP amount on the device is done.
            if (!txnData.IsZipPrompt)
                return ResultType.Completed;

            // As with the address, only IsZipPrompt gates the prompt; an existing Zip does not
            // skip it.
            var locale = txnData.SelectedLocale;
            txnData.StatusUpdate.Invoke(locale.PosZipEntry);

            Log.WriteTrace("FenviLin.GetZip: OnTransactionEvent. ZipBegin.", Logger.RecordType.Trace);
            // If the Begin event fails, the device is never asked for the ZIP and the failure is
            // reported under ZipBegin.
            var res = DeviceApi.OnTransactionEvent(TransactionStep.ZipBegin, txnData, cardData);
            if (res.IsNotCompleted) {
                Log.Write("GetZip: Error. Tip entry has failed. " + res, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.GetTip: OnTransactionResult. ZipBegin.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ZipBegin, res, GetDeviceErrorMessage(res.Code, locale), txnData);
            }

            // Request the ZIP from device
            var response = DeviceApi.GetZip(txnData);
            // Device request failures are reported under ZipEnd.
            var ret = response.Result;
            if (ret.IsNotCompleted) {
                Log.Write("GetZip: Error. Tip entry failed. " + ret, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.GetZip: OnTransactionResult. ZipEnd.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ZipEnd, ret, GetDeviceErrorMessage(ret.Code, locale), txnData);
            }

            // The ZIP code is saved into the transaction object.
            txnData.Zip = response.Data;

            // Unlike the address, Zip is overwritten with whatever the device returned, including
            // null or empty, and this message is logged in every case.
            Log.Write("FenviLin.GetZip: ZIP entered.", Logger.RecordType.Information);

            Log.WriteTrace("FenviLin.GetZip: OnTransactionEvent. ZipEnd.", Logger.RecordType.Trace);
            // The ZipEnd event is sent only after Zip has been stored.
            res = DeviceApi.OnTransactionEvent(TransactionStep.ZipEnd, txnData, cardData);
            if (res.IsCompleted)
                return ResultType.Completed; // GetZip done.

            Log.Write("GetZip: Error. Tip entry has failed. " + res, Logger.RecordType.Error);
            Log.WriteTrace("FenviLin.GetTip: OnTransactionResult. ZipEnd.", Logger.RecordType.Trace);
            return DeviceApi.OnTransactionResult(TransactionStep.ZipEnd, res, GetDeviceErrorMessage(res.Code, locale), txnData);
        }

        /// <summary>
        /// The method waits for the deferred amounts requests from the cashier stand.
        /// Deferred amounts workflow consists of the three following steps:
        /// The method is blocked until the amounts will arrive to DeferredAmounts class variable
        /// A request from the stand is being processed;
        /// The new updated amount is displayed on the device.
        /// </summary>
        private ResultType WaitForDeferredAmounts(HalTransactionData txnData, CardData cardData) {
            // IsDeferredAmounts is tested first, so cardData is read only when deferred amounts
            // are on; in that case it must be non-null. Contactless entries never wait for the
            // stand.
            if (!txnData.IsDeferredAmounts || cardData.PosEntryMode.IsContactless())
                return ResultType.Completed;

            var locale = txnData.SelectedLocale;
            // The wait-for-cashier text is shown before the event and the blocking wait that
            // follows.
            txnData.StatusUpdate.Invoke(locale.PosWaitCashier);

            Log.WriteTrace("FenviLin.WaitForDeferredAmounts: OnTransactionEvent. WaitForDeferredAmounts.", Logger.RecordType.Trace);
            var res = DeviceApi.OnTransactionEvent(TransactionStep.WaitForDeferredAmounts, txnData, cardData);
            if (res.IsNotCompleted) {
                Log.Write("WaitForDeferredAmounts: Error. Wait for the deferred amounts has failed. " + res, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.WaitForDeferredAmounts: OnTransactionResult. WaitForDeferredAmounts.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.WaitForDeferredAmounts, res, GetDeviceErrorMessage(res.Code, locale), txnData);
            }

            Log.WriteTrace("FenviLin.WaitForDeferredAmounts: Waiting for Deferred Amounts.", Logger.RecordType.Trace);
            // The returned object carries both the amounts and the do-flags for tip, surcharge and
            // convenience fee. All of them are logged before being applied to the transaction.
            var amounts = DeferredAmounts.WaitAmounts();
            Log.Write($"WaitForDeferredAmounts: Deferred Amounts Received: Amount: '{amounts.amount}'; Tip: '{amounts.gratuity}'; Surcharge: '{amounts.surcharge}'; Convenience fee: '{amounts.conveniencefee}'; Do Tip: {amounts.doTip}; Do Surcharge: {amounts.doSurcharge}; Do Convenience fee: {amounts.doConvenienceFee}; Convenience fee label: '{amounts.conveniencefee_label}'.", Logger.RecordType.Information);
            // A failure from UpdateAmounts is returned as-is, without an error log entry or an
            // OnTransactionResult call.
            var ret = res = txnData.UpdateAmounts(amounts);
            if (ret.IsNotCompleted) {
                return res;
            }

            // Get merchant's confirmation about the entered amount and update it on his side
            Log.WriteTrace("FenviLin.WaitForDeferredAmounts: ProcessUpdatedTotal. WaitForDeferredAmounts.", Logger.RecordType.Trace);
            // OnUpdatedTotal gets null card data here. A failure is logged and reported under the
            // WaitForDeferredAmounts step.
            ret = res = DeviceApi.OnUpdatedTotal(TransactionStep.WaitForDeferredAmounts, txnData, null);
            if (ret.IsCompleted)
                return ResultType.Completed; // WaitForDeferredAmounts done.

            Log.Write("WaitForDeferredAmounts: Error. Wait for the deferred amounts has failed. " + res, Logger.RecordType.Error);
            Log.WriteTrace("FenviLin.WaitForDeferredAmounts: OnTransactionResult. WaitForDeferredAmounts.", Logger.RecordType.Trace);
            return DeviceApi.OnTransactionResult(TransactionStep.WaitForDeferredAmounts, res, GetDeviceErrorMessage(res.Code, locale), txnData);
        }

        /// <summary>
        /// Sends the QuickChipReady event only for quick chip cards read by contact or contactless
        /// EMV. Because &amp;&amp; binds tighter than ||, the skip test reads !IsQuickChip || (mode
        /// is neither ContactEmv nor ContactlessEmv). Example: a swiped (Msr) quick chip card is
        /// skipped, and a ContactEmv quick chip card gets the event. On success the event's own
        /// result is returned rather than ResultType.Completed.
        /// </summary>
        private ResultType QuickChipReadySequence(HalTransactionData txnData, CardData cardData) {
            if (!cardData.IsQuickChip || cardData.PosEntryMode != CardEntryMode.ContactEmv && cardData.PosEntryMode != CardEntryMode.ContactlessEmv)
                return ResultType.Completed;

            Log.WriteTrace("FenviLin.QuickChipReadySequence: OnTransactionEvent. QuickChipReady.", Logger.RecordType.Trace);
            var res = DeviceApi.OnTransactionEvent(TransactionStep.QuickChipReady, txnData, cardData);
            if (res.IsCompleted)
                return res; // Removing quick chip card step is done

            Log.Write("QuickChipReadySequence: Error. Removing quick chip card request has failed. " + res, Logger.RecordType.Error);
            Log.WriteTrace("FenviLin.RemoveCardIfQuickChip: OnTransactionEvent. QuickChipReady.", Logger.RecordType.Trace);
            return DeviceApi.OnTransactionResult(TransactionStep.QuickChipReady, res, GetDeviceErrorMessage(res.Code, txnData.SelectedLocale), txnData); // Returning since the removing card prompt returned the error.
        }

        /// <summary>
        /// ConfirmSurcharge step is a surcharge acceptance dialog from the PIN entry device.
        /// </summary>
        private ResultType ConfirmSurcharge(HalTransactionData txnData, CardData cardData) {
            var locale = txnData.SelectedLocale;
            AmountResponse response;
            ResultType res;
            // A task exists only if StartSurchargeTask launched the server lookup. Reading .Result
            // blocks until that lookup finishes. GetSurchargeAmount turns the exceptions it
            // catches into Rejected responses, which the branch below reports.
            if (txnData.TaskGetSurcharge != null) {
                response = txnData.TaskGetSurcharge.Result;
                res = response.Result;
                if (res.IsNotCompleted) {
                    Log.Write("ConfirmSurcharge: Error. Unable to obtain surcharge from the server. " + res, Logger.RecordType.Error);
                    Log.WriteTrace("FenviLin.ConfirmSurcharge: OnTransactionResult. ConfirmSurcharge.", Logger.RecordType.Trace);
                    return DeviceApi.OnTransactionResult(TransactionStep.ConfirmSurcharge, res, GetDeviceErrorMessage(res.Code, locale), txnData);
                }

                // The server amount, message and name are copied onto txnData before the skip
                // checks, so they stay there even when confirmation is skipped.
                txnData.ServerSurchargeAmount = response.Amount;
                txnData.ChargeMessage = response.Message;
                txnData.ChargeName = response.Name;
            }
            else
                txnData.ServerSurchargeAmount = 0;

            // TotalSurcharge is read only after ServerSurchargeAmount has been set in one of the
            // two branches above; with no task it is zero.
            var surcharge = txnData.TotalSurcharge;
            var statusUpdate = txnData.StatusUpdate;
            // A zero total, or a quick chip card while QuickChipConfirmSurcharge is off, returns
            // Completed without the dialog and without OnUpdatedTotal.
            if (surcharge == 0 ||
                cardData.IsQuickChip && !Config.TransConfig.QuickChipConfirmSurcharge) {
                Log.Write("ConfirmSurcharge: Surcharge confirmation skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }

            statusUpdate.Invoke(locale.PosConfirmSurcharge);
            Log.WriteTrace("FenviLin.ConfirmSurcharge: OnTransactionEvent. ConfirmSurcharge.", Logger.RecordType.Trace);
            res = DeviceApi.OnTransactionEvent(TransactionStep.ConfirmSurcharge, txnData, cardData);
            if (res.IsNotCompleted) {
                Log.Write("ConfirmSurcharge: Error. Surcharge confirmation has failed. " + res, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ConfirmSurcharge: OnTransactionResult. ConfirmSurcharge.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ConfirmSurcharge, res, GetDeviceErrorMessage(res.Code, locale), txnData);
            }

            // Get merchant's confirmation about the entered amount and update it on his side
            Log.WriteTrace("FenviLin.ConfirmSurcharge: ProcessUpdatedTotal. ConfirmSurcharge.", Logger.RecordType.Trace);
            // The new total is reported only after the confirmation event succeeded, with null
            // card data.
            var ret = DeviceApi.OnUpdatedTotal(TransactionStep.ConfirmSurcharge, txnData, null);
            if (ret.IsNotCompleted) {
                Log.Write("ConfirmSurcharge: Error. Tip entry failed. " + ret, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ConfirmSurcharge: OnTransactionResult. ConfirmSurcharge.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ConfirmSurcharge, ret, GetDeviceErrorMessage(ret.Code, locale), txnData);
            }

            Log.Write("ConfirmSurcharge: Surcharge confirmed. Amount: " + surcharge.ToString("C"), Logger.RecordType.Information);
            return ResultType.Completed;
        }

        /// <summary>
        /// Starts the server surcharge lookup without waiting for it, so later steps proceed while
        /// the request is in flight. ConfirmSurcharge collects the result. When this method returns
        /// early, TaskGetSurcharge is left untouched.
        /// </summary>
        private ResultType StartSurchargeTask(HalTransactionData txnData, CardData cardData) {
            // Surcharge and convenience fee exclude each other. The lookup is skipped if the
            // convenience fee is enabled, a convenience-fee task already exists, or a surcharge or
            // fee is already present.
            if (!txnData.IsSurchargeEnabled || txnData.TaskGetConvFee != null || txnData.HasSurcharge || txnData.HasConvFee || txnData.IsConvFeeEnabled) {
                Log.Write("StartSurchargeTask: Surcharge retrieval skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }

            var ctls = cardData.PosEntryMode.IsContactless();
            // A contactless tap that IsCtlsChipDecline reports as declined gets no surcharge
            // lookup.
            var skip = ctls && IsCtlsChipDecline(cardData);
            if (skip) {
                Log.Write("StartSurchargeTask: Surcharge retrieval skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }

            var locale = txnData.SelectedLocale;
            // A contactless tap on a non-quick-chip card cannot take a surcharge unless
            // IsAllowSurchargeOnCtls is set. IsCancelIfCtlsSurcharge then chooses the outcome.
            // Example: with it on, the step returns a Rejected result carrying
            // PosSurchargeOnContactless, with TransactionError as the display text. With it off,
            // the step returns Completed and starts no task, so ConfirmSurcharge sees a zero
            // server amount.
            if (ctls && !cardData.IsQuickChip && !Config.TransConfig.IsAllowSurchargeOnCtls) {
                if (Config.TransConfig.IsCancelIfCtlsSurcharge) {
                    Log.Write("StartSurchargeTask: Error. Surcharge have to be charged, but it is impossible for the contactless, the tap has been already made at this point. The parameter CancelIfCtlsSurcharge indicates to stop the transaction.", Logger.RecordType.Error);
                    Log.WriteTrace("FenviLin.StartSurchargeTask: OnTransactionResult. StartSurchargeTask.", Logger.RecordType.Trace);
                    return DeviceApi.OnTransactionResult(TransactionStep.StartSurchargeTask, new ResultType() { Code = CommandStatusType.Rejected, Message = locale.PosSurchargeOnContactless }, locale.TransactionError, txnData);
                }
                Log.Write("StartSurchargeTask: Surcharge have to be charged, but it is impossible for the contactless, the tap has been already made at this point. The parameter IsCancelIfCtlsSurcharge indicates to continue with the transaction without surcharge.", Logger.RecordType.Error);
                return ResultType.Completed;
            }

            Log.WriteTrace("FenviLin.StartSurchargeTask: OnTransactionEvent. StartSurchargeTask.", Logger.RecordType.Trace);
            var res = DeviceApi.OnTransactionEvent(TransactionStep.StartSurchargeTask, txnData, cardData);
            if (res.IsNotCompleted) {
                Log.Write("StartSurchargeTask: Error. Wait for the deferred amounts has failed. " + res, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.StartSurchargeTask: OnTransactionResult. StartSurchargeTask.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.StartSurchargeTask, res, GetDeviceErrorMessage(res.Code, locale), txnData);
            }

            Log.WriteTrace("FenviLin.StartSurchargeTask: GetSurchargeAmountAsync.", Logger.RecordType.Trace);
            // Task.Run returns immediately. The stored task is what ConfirmSurcharge later waits
            // on.
            txnData.TaskGetSurcharge = Task.Run(() => GetSurchargeAmount(txnData, cardData));
            Log.WriteTrace("StartSurchargeTask: Surcharge callback task started.", Logger.RecordType.Information);
            return ResultType.Completed;
        }

        /// <summary>
        /// Builds a GetSurcharge request from the original request's credentials and identifiers
        /// plus the card data, sends it, and maps the reply into an AmountResponse. Exceptions from
        /// GetTrackInfo and from building or sending the request come back as Rejected results
        /// carrying the exception message.
        /// </summary>
        private AmountResponse GetSurchargeAmount(HalTransactionData txnData, CardData cardData) {
            CardTrackInfoType trackInfo;
            try {
                trackInfo = GetTrackInfo(cardData);
            }
            catch (Exception ex) {
                return new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = ex.Message } };
            }

            Transact.GetSurchargeReply reply;
            try {
                var orig = txnData.Request;
                // Uses the EMV tags from the track info when they are non-empty; otherwise it
                // builds a TLV string from the card's ResponseList.
                var tags = trackInfo.EmvTags != string.Empty ? trackInfo.EmvTags : Tlv.ToTlvString(cardData.CardEntryData.ResponseList);
                // encryption_type is the text form of EncryptedCardData.Encryption, or empty when
                // there is no encrypted data. cardpresent is "no" only for keyed entry with a
                // KeyedEntryResponse whose IsCardPresent is null or false. Example: a swipe, or
                // keyed entry with IsCardPresent true, sends "yes".
                var request = new Transact.GetSurchargeRequest {
                    username = orig.username,
                    password = orig.password,
                    clientid = orig.clientid,
                    siteid = orig.siteid,
                    cardnumber = trackInfo.Pan,
                    trackdata = trackInfo.TrackData,
                    emvtags = tags,
                    gateid = orig.gateid,
                    encryption_type = cardData.EncryptedCardData != null ? "" + cardData.EncryptedCardData.Encryption : "",
                    transtype = orig.transtype,
                    cardpresent = cardData.KeyedEntryResponse != null && cardData.PosEntryMode == CardEntryMode.Keyed && (cardData.KeyedEntryResponse.IsCardPresent == null || cardData.KeyedEntryResponse.IsCardPresent == false) ? "no" : "yes",
                    amount = orig.amount
                };
                var raw = request.Serialize();
                // Every occurrence of the password text in the serialized request is replaced with
                // asterisks before logging; the request actually sent is unchanged. The check is
                // needed because String.Replace throws on an empty search string.
                if (!string.IsNullOrEmpty(request.password))
                    raw = raw.Replace(request.password, "********");
                Log.Write("FenviLin.GetSurchargeAmount: Raw request to the server: " + raw, Logger.RecordType.Communication);
                reply = Processing.GetSurcharge(request, 30000);
            }
            catch (Exception ex) {
                return new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = "Unable to obtain surcharge. " + ex.Message } };
            }

            Log.Write("FenviLin.GetSurchargeAmount: Server response: " + Environment.NewLine + reply.recvdata, Logger.RecordType.Communication);

            var locale = txnData.SelectedLocale;
            var message = reply.surcharge_message;
            // "Fail", in any letter case, is treated as a zero surcharge with Completed, so the
            // transaction goes on without a surcharge. The server's message is still passed along.
            if (reply.response.Equals("Fail", StringComparison.OrdinalIgnoreCase)) {
                Log.Write($"GetSurchargeAmount: Error. GetSurcharge returned the code Fail, Message: '{message}'; The surcharge will be considered to be 0, transaction continue.", Logger.RecordType.Error);

                return new AmountResponse {
                    Result = ResultType.Completed,
                    Amount = 0,
                    Name = locale.SurchargeName,
                    Message = message
                };
            }

            // Any response other than "Fail" or "Success" is a Rejected result carrying the
            // server's description.
            if (!reply.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
                return new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = "Unable to obtain surcharge. " + reply.description } };

            decimal amount;
            // decimal.TryParse uses the current culture. For example, "2.50" gives 2.50 where '.'
            // is the decimal separator. An unparsable value becomes a Rejected result quoting the
            // raw text.
            return decimal.TryParse(reply.surcharge, out amount) ?
                new AmountResponse {
                    Result = ResultType.Completed,
                    Amount = amount,
                    Name = locale.SurchargeName,
                    Message = message
                } :
                new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = $"Failed to parse surcharge value '{reply.surcharge}' obtained from the server to decimal." } };
        }

        /// <summary>
        /// Debug.Assert fires only in debug builds; in release builds a null EncryptedCardData
        /// falls through to the unencrypted path. The encrypted path needs three things: an
        /// encrypted device, encrypted data present, and IsBlobContainEncryptedData. For example,
        /// an encrypted device whose blob holds no encrypted data still uses the unencrypted track
        /// info.
        /// </summary>
        private CardTrackInfoType GetTrackInfo(CardData cardData) {
            System.Diagnostics.Debug.Assert(!Config.DeviceConfig.IsDeviceEncrypted || cardData.EncryptedCardData != null, "cardData.EncryptedCardData is null. Something is wrong with the device configuration.");
            return Config.DeviceConfig.IsDeviceEncrypted && cardData.EncryptedCardData != null && cardData.EncryptedCardData.IsBlobContainEncryptedData ?
                GetEncryptedTrackInfo(cardData) :
                GetUnencryptedTrackInfo(cardData);
        }

        /// <summary>
        /// Keyed, Msr and ContactlessMsd entries put Blob1 in the same position where
        /// GetUnencryptedTrackInfo puts the concatenated tracks. Every other mode gets three empty
        /// strings, so GetSurchargeAmount builds the EMV tags from ResponseList.
        /// </summary>
        public CardTrackInfoType GetEncryptedTrackInfo(CardData cardData) {
            switch (cardData.PosEntryMode) {
                case CardEntryMode.Keyed:
                case CardEntryMode.Msr:
                case CardEntryMode.ContactlessMsd:
                    return new CardTrackInfoType(string.Empty, cardData.EncryptedCardData.Blob1, string.Empty);
                default:
                    return new CardTrackInfoType(string.Empty, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// EMV entries get three empty strings, which leaves the EMV tags to ResponseList. Keyed
        /// entry puts the PAN in the first position. Every other mode joins Track1, Track2 and
        /// Track3 with no separator, and C# concatenation treats a null track as empty. Example:
        /// only Track2 present gives Track2 alone.
        /// </summary>
        private static CardTrackInfoType GetUnencryptedTrackInfo(CardData cardData) {
            switch (cardData.PosEntryMode) {
                case CardEntryMode.ContactEmv:
                case CardEntryMode.ContactlessEmv:
                    return new CardTrackInfoType(string.Empty, string.Empty, string.Empty);
                case CardEntryMode.Keyed:
                    return new CardTrackInfoType(cardData.Pan, string.Empty, string.Empty);
                default:
                    return new CardTrackInfoType(string.Empty, cardData.CardEntryData.Track1 + cardData.CardEntryData.Track2 + cardData.CardEntryData.Track3, string.Empty);
            }
        }

        /// <summary>
        /// Reads the "9F27" tag from the card entry data. The result is true only when the value is
        /// exactly one byte and CID reports IsAAC; a missing or longer value gives false, so the
        /// surcharge lookup is not skipped.
        /// </summary>
        private static bool IsCtlsChipDecline(CardData cardData) {
            var aflBytes = cardData.CardEntryData.GetTagValue("9F27");
            return aflBytes != null && aflBytes.Length == 1 && new CID(aflBytes[0]).IsAAC;
        }
    }
}
