/*
 * Runs the convenience-fee, keyed card-present and IIAS steps of a HAL transaction, keeping their
 * results in the shared HalTransactionData. StartConvenienceFeeTask decides whether a server fee
 * lookup is needed and, if so, runs GetConvenienceFeeAmount on a background task stored in
 * TaskGetConvFee. ConfirmConvenienceFee must run later, because it blocks on that task, stores the
 * server amount, and asks the application to confirm any nonzero total fee. Each step first raises
 * DeviceApi.OnTransactionEvent. On failure it returns whatever DeviceApi.OnTransactionResult
 * gives, so the application handler decides how a failed step ends; otherwise it returns
 * ResultType.Completed.
 */
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using TaldeTo;
using NorlaZa;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace FenviLin
{
    /// <summary>
    /// Base class for all HAL devices.
    /// </summary>
    public abstract partial class HalBase : ITaldeToDevice, DeviceFramework.IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Collects the fee looked up by StartConvenienceFeeTask, if any, and has the application
        /// confirm it. It returns Completed without prompting when the total fee is zero. It also
        /// skips the prompt for quick chip cards when QuickChipConfirmConvenienceFee is off, so a
        /// 2.50 fee on a quick chip card then passes without confirmation.
        /// </summary>
        private ResultType ConfirmConvenienceFee(HalTransactionData txnData, CardData cardData)
        {
            Locale locale = txnData.SelectedLocale;
            if (txnData.TaskGetConvFee != null)
            {
                // Result blocks this thread until the background lookup finishes.
                // GetConvenienceFeeAmount turns its caught exceptions into Rejected results, so
                // those failures show up here as a non-completed result code.
                AmountResponse response = txnData.TaskGetConvFee.Result;
                ResultType result = response.Result;
                // Checking the result.
                if (result.IsNotCompleted)
                {
                    Log.Write("ConfirmConvenienceFee: Error. Unable to obtain convenience fee from the server. " + result, Logger.RecordType.Error);
                    Log.WriteTrace("FenviLin.ConfirmConvenienceFee: OnTransactionResult. ConfirmConvenienceFee.", Logger.RecordType.Trace);
                    return DeviceApi.OnTransactionResult(TransactionStep.ConfirmConvenienceFee, result, GetDeviceErrorMessage(result.Code, locale), txnData);
                }
                // Amount, message and receipt label are stored only when the lookup completed. A
                // server reply of Fail also lands here, as Completed with amount 0.
                txnData.ServerConvFeeAmount = response.Amount;
                txnData.ChargeMessage = response.Message;
                txnData.ChargeName = response.Name;
            }
            else
                txnData.ServerConvFeeAmount = 0M;

            // TotalConvFee is read only after ServerConvFeeAmount has been set on both branches
            // above.
            decimal convFee = txnData.TotalConvFee;
            var callback = txnData.StatusUpdate;
            if (convFee == 0 || (cardData.IsQuickChip && !Config.TransConfig.QuickChipConfirmConvenienceFee))
            {
                Log.Write("ConfirmCharge: Convenience fee confirmation skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }
            // Notify the application about transaction status.
            callback.Invoke(locale.PosConfirmConvenienceFee);
            Log.WriteTrace("FenviLin.ConfirmCharge: OnTransactionEvent. ConfirmConvenienceFee.", Logger.RecordType.Trace);
            // The application's event handler does the actual confirmation. Any non-completed
            // result, such as a customer decline, ends the step through OnTransactionResult.
            ResultType txnEventResult = DeviceApi.OnTransactionEvent(TransactionStep.ConfirmConvenienceFee, txnData, cardData);
            // Checking the result.
            if (txnEventResult.IsNotCompleted)
            {
                Log.Write("ConfirmConvenienceFee: Error. Convenience fee confirmation has failed. " + txnEventResult, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ConfirmConvenienceFee: OnTransactionResult. ConfirmConvenienceFee.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ConfirmConvenienceFee,
                    txnEventResult, GetDeviceErrorMessage(txnEventResult.Code, locale), txnData);
            }

            // Update amounts in transaction data.
            Log.WriteTrace("FenviLin.ConfirmConvenienceFee: ProcessUpdatedTotal. ConfirmConvenienceFee.", Logger.RecordType.Trace);
            // After confirmation the application is told about the new total, which now includes
            // the fee. A failure here also ends the step.
            var updateResult = DeviceApi.OnUpdatedTotal(TransactionStep.ConfirmConvenienceFee, txnData);
            if (updateResult.IsNotCompleted)
            {
                Log.Write("ConfirmConvenienceFee: Error. Tip entry failed. " + updateResult, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ConfirmConvenienceFee: OnTransactionResult. ConfirmConvenienceFee.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ConfirmConvenienceFee,
                    updateResult, GetDeviceErrorMessage(updateResult.Code, locale), txnData);
            }

            // The "C" format uses the current culture's currency symbol and decimals.
            Log.Write($"ConfirmConvenienceFee: Convenience fee confirmed. Amount: {convFee.ToString("C")}", Logger.RecordType.Information);
            return ResultType.Completed;
        }
        /// <summary>
        /// Starts the server fee lookup in the background and returns at once. It skips the lookup
        /// when fees are disabled, when a surcharge task already exists, or when the request
        /// already carries a fee amount. In each skipped case TaskGetConvFee stays null, so
        /// ConfirmConvenienceFee treats the server fee as zero.
        /// </summary>
        private ResultType StartConvenienceFeeTask(HalTransactionData txnData, CardData cardData)
        {
            if (!txnData.IsConvFeeEnabled || txnData.TaskGetSurcharge != null || txnData.RequestConvFeeAmount.HasValue)
            {
                Log.Write("StartConvenienceFeeTask: Convenience fee retrieval skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }
            // Computed once and reused by both contactless checks below.
            bool isCtls = cardData.PosEntryMode.IsContactless();
            // For a contactless chip decline, no fee lookup is started.
            if (isCtls && IsCtlsChipDecline(cardData))
            {
                Log.Write("StartConvenienceFeeTask: Convenience fee retrieval skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }
            Locale locale = txnData.SelectedLocale;
            // The case is a contactless tap that is not quick chip while contactless fees are not
            // allowed. Here the configuration picks between rejecting the transaction and going on
            // without a fee.
            if (isCtls && !cardData.IsQuickChip && !Config.TransConfig.IsAllowConvFeeOnCtls)
            {
                if (Config.TransConfig.IsCancelIfCtlsConvFee)
                {
                    Log.Write("StartConvenienceFeeTask: Error. Convenience fee have to be charged, but it is impossible for the contactless, the tap has been already made at this point. The parameter CancelIfCtlsConvenienceFee indicates to stop the transaction.", Logger.RecordType.Error);
                    Log.WriteTrace("FenviLin.StartConvenienceFeeTask: OnTransactionResult. StartConvenienceFeeTask.", Logger.RecordType.Trace);
                    // The step's result carries the localized contactless-fee message, while the
                    // generic TransactionError text is used as the display message.
                    return DeviceApi.OnTransactionResult(TransactionStep.StartConvenienceFeeTask, new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosConvenienceFeeOnContactless }, locale.TransactionError, txnData);
                }
                Log.Write("StartConvenienceFeeTask: Convenience fee have to be charged, but it is impossible for the contactless, the tap has been already made at this point. The parameter IsCancelIfCtlsSurcharge indicates to continue with the transaction without surcharge.", Logger.RecordType.Error);
                // Returns Completed without starting a task, so the transaction goes on with no
                // server convenience fee.
                return ResultType.Completed;
            }
            Log.WriteTrace("FenviLin.StartConvenienceFeeTask: OnTransactionEvent. StartConvenienceFeeTask.", Logger.RecordType.Trace);
            // Raised before the task starts. If the application handler fails it, the lookup never
            // runs.
            ResultType txnEventResult = DeviceApi.OnTransactionEvent(TransactionStep.StartConvenienceFeeTask, txnData, cardData);
            if (txnEventResult.IsNotCompleted)
            {
                Log.Write("StartConvenienceFeeTask: Error. Wait for the deferred amounts has failed. " + txnEventResult, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.StartConvenienceFeeTask: OnTransactionResult. StartConvenienceFeeTask.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.StartConvenienceFeeTask,
                    txnEventResult, GetDeviceErrorMessage(txnEventResult.Code, locale), txnData);
            }
            Log.WriteTrace("FenviLin.StartConvenienceFeeTask: GetConvenienceFeeAmountAsync.", Logger.RecordType.Trace);
            // The lambda captures txnData and cardData, so the worker thread reads them while the
            // transaction goes on. Only ConfirmConvenienceFee waits for this task.
            txnData.TaskGetConvFee = Task.Run(() => GetConvenienceFeeAmount(txnData, cardData));
            Log.WriteTrace("StartConvenienceFeeTask: Convenience fee callback task started.", Logger.RecordType.Information);
            return ResultType.Completed;
        }
        /// <summary>
        /// Builds a fee request from the card's track data, EMV tags, PIN flag, payment type and
        /// card-present flag, then calls the server synchronously. A Success reply is parsed into a
        /// fee and Fail becomes a zero fee with Completed. Any other reply, or any exception caught
        /// while building or sending, becomes a Rejected result instead of being thrown.
        /// </summary>
        private AmountResponse GetConvenienceFeeAmount(HalTransactionData txnData, CardData cardData)
        {
            CardTrackInfoType trackInfo;
            try
            {
                trackInfo = GetTrackInfo(cardData);
            }
            catch (Exception e)
            {
                // A failure to read track info ends the lookup with a Rejected result carrying the
                // exception text.
                return new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = e.Message } };
            }

            Transact.GetConvenienceFeeReply reply;
            try
            {
                DeviceTransactionRequest requestData = txnData.Request;
                // Uses the track info's EMV tags when they are not empty. Otherwise it TLV-encodes
                // the card entry response list, and sends null when there is no card entry data.
                string emvTags = trackInfo.EmvTags != string.Empty ? trackInfo.EmvTags :
                    cardData.CardEntryData != null ? Tlv.ToTlvString(cardData.CardEntryData.ResponseList) : null;
                CardEntryMode cardEntryMode = cardData.PosEntryMode;
                string pinEntered;
                CvmMethodType? cvmMethod = cardData.CardEntryData?.SelectedCvm;
                // When a CVM was selected, the PIN flag follows it. Enciphered PIN and
                // PIN-with-signature methods give "yes". Plain offline PIN gives "yes" only on
                // contact and "no" when contactless. Every other CVM gives "no".
                if (cvmMethod.HasValue)
                {
                    switch (cvmMethod.Value)
                    {
                        case CvmMethodType.PinByIccPlain:
                            {
                                if (cardData.PosEntryMode.IsContactless())
                                    pinEntered = "no";
                                else
                                    pinEntered = "yes";
                                break;
                            }
                        case CvmMethodType.PinOnlineEnciphered:
                        case CvmMethodType.PinByIccEnciphered:
                        case CvmMethodType.PinByIccEncipheredAndSig:
                        case CvmMethodType.PinByIccPlainAndSig:
                            pinEntered = "yes";
                            break;
                        default:
                            pinEntered = "no";
                            break;
                    }
                }
                else
                {
                    // With no CVM selected, only magstripe, keyed or contactless MSD entry can
                    // report a PIN, and only for a debit card. A keyed debit card gives "yes", a
                    // keyed credit card gives "no", and all other entry modes give "no".
                    switch (cardEntryMode)
                    {
                        case CardEntryMode.Msr:
                        case CardEntryMode.Keyed:
                        case CardEntryMode.ContactlessMsd:
                            pinEntered = cardData.DetectedCardType == CardType.Debit ? "yes" : "no";
                            break;
                        default:
                            pinEntered = "no";
                            break;
                    }
                }
                string paymentType;
                // Only EBT cash or food cards and gift cards get a named payment type; all other
                // cards send an empty string.
                if (cardData.DetectedCardType == CardType.EbtCash || cardData.DetectedCardType == CardType.EbtFood)
                    paymentType = "ebtcard";
                else if (cardData.DetectedCardType == CardType.Gift)
                    paymentType = "giftcard";
                else
                    paymentType = "";
                // cardpresent is "no" only for keyed entry with a keyed response whose
                // IsCardPresent is null or false; every other case sends "yes". encryption_type is
                // empty without encrypted card data, and recurring is always "no".
                Transact.GetConvenienceFeeRequest request = new Transact.GetConvenienceFeeRequest
                {
                    username = requestData.username,
                    password = requestData.password,
                    clientid = requestData.clientid,
                    siteid = requestData.siteid,
                    cardnumber = trackInfo.Pan,
                    trackdata = trackInfo.TrackData,
                    emvtags = emvTags,
                    gateid = requestData.gateid,
                    encryption_type = cardData.EncryptedCardData != null ? cardData.EncryptedCardData.Encryption.ToString() : "",
                    paymenttype = paymentType,
                    amount = requestData.amount,
                    cardpresent = (cardData.KeyedEntryResponse != null && cardData.PosEntryMode == CardEntryMode.Keyed && (!cardData.KeyedEntryResponse.IsCardPresent.HasValue || !cardData.KeyedEntryResponse.IsCardPresent.Value)) ? "no" : "yes",
                    recurring = "no",
                    pin = pinEntered
                };
                // The password is masked only while the request is serialized for the log. It is
                // restored before the call, so the server still receives the real value.
                string savedPassword = request.password;
                request.password = "********";
                string rawRequest = request.Serialize();
                request.password = savedPassword;
                Log.Write("FenviLin.GetConvenienceFeeAmount: Raw request to the server: " + rawRequest, Logger.RecordType.Communication);
                // This call blocks the worker thread, not the transaction thread.
                reply = Processing.GetConvenienceFee(request, 30000);
            }
            catch (Exception e)
            {
                // Any exception thrown while the request is built or sent becomes a Rejected
                // result whose message includes the exception text.
                return new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = $"Unable to obtain convenience fee. {e.Message}" } };
            }
            Log.Write("FenviLin.GetConvenienceFeeAmount: Server response: " + Environment.NewLine + reply.recvdata, Logger.RecordType.Communication);
            string name = reply.conveniencefee_receiptlabel;
            string message = reply.conveniencefee_message;
            // Fail is matched without regard to case. It yields Completed with amount 0 and keeps
            // the label and message, so the transaction goes on without a fee.
            if (reply.response.Equals("Fail", StringComparison.OrdinalIgnoreCase)) // Convenience fee failure is treated as convenience fee = 0
            {
                Log.Write($"GetConvenienceFeeAmount: Error. GetConvenienceFee returned the code Fail, Message: '{message}'; The convenience fee will be considered to be 0, transaction continue.", Logger.RecordType.Error);
                return new AmountResponse { Result = ResultType.Completed, Amount = 0, Name = name, Message = message };
            }
            // Any response other than Success or Fail is rejected with the server's description.
            if (!reply.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
                return new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = "Unable to obtain convenience fee. " + reply.description } };
            decimal amount;
            // TryParse uses the current culture. For example "2.50" gives 2.50 in a culture with a
            // dot decimal separator, while an unparsable value gives a Rejected result quoting the
            // raw text.
            return decimal.TryParse(reply.conveniencefee, out amount) ?
                new AmountResponse { Result = ResultType.Completed, Amount = amount, Name = name, Message = message } :
                new AmountResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = $"Failed to parse convenience fee value '{reply.conveniencefee}' obtained from the server to decimal." } };
        }
        /// <summary>
        /// Asks the application whether the card is present, but only for keyed entry whose keyed
        /// response has not yet answered. The entry-mode test comes first, so KeyedEntryResponse is
        /// not read for other entry modes.
        /// </summary>
        private ResultType ConfirmCardPresent(HalTransactionData txnData, CardData cardData)
        {
            Locale locale = txnData.SelectedLocale;
            var callback = txnData.StatusUpdate;
            if (cardData.PosEntryMode != CardEntryMode.Keyed || cardData.KeyedEntryResponse.IsCardPresent != null)
            {
                Log.Write("ConfirmCardPresent: Card present confirmation skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }
            // Notify the application about transaction status.
            callback.Invoke(locale.PosConfirmCardPresent);
            Log.WriteTrace("FenviLin.ConfirmCardPresent: OnTransactionEvent. ConfirmCardPresent.", Logger.RecordType.Trace);
            // The application's handler supplies the answer. A non-completed result ends the step
            // through OnTransactionResult.
            ResultType txnEventResult = DeviceApi.OnTransactionEvent(TransactionStep.ConfirmCardPresent, txnData, cardData);
            // Checking the result.
            if (txnEventResult.IsNotCompleted)
            {
                Log.Write("ConfirmCardPresent: Error. Convenience fee confirmation has failed. " + txnEventResult, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ConfirmConvenienceFee: OnTransactionResult. ConfirmCardPresent.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ConfirmCardPresent,
                    txnEventResult, GetDeviceErrorMessage(txnEventResult.Code, locale), txnData);
            }

            // IsCardPresent may still be null after the handler, and is then logged as [unknown].
            Log.Write($"ConfirmCardPresent: Card Present: {(cardData.KeyedEntryResponse.IsCardPresent != null ? cardData.KeyedEntryResponse.IsCardPresent.Value.ToString() : "[unknown]")}", Logger.RecordType.Information);
            return ResultType.Completed;
        }
        /// <summary>
        /// Obtains IIAS amounts for the card through the supplied callback, optionally from the
        /// server. It skips when no callback is given, when the card was read contactless, or when
        /// only gift or loyalty is enabled. A health card is then rejected if the transaction
        /// carries cashback, a tip or a surcharge.
        /// </summary>
        private ResultType ObtainCardIiasData(HalTransactionData txnData, CardData cardData,
            Func<string, Dictionary<string, string>> iiasCallback, bool iiasFromServer = false)
        {
            if (iiasCallback == null || cardData.PosEntryMode.IsContactless() || txnData.IsOnlyGiftOrLoyaltyEnabled)
            {
                Log.Write("ObtainCardIiasData: IIAS retrieval skipped.", Logger.RecordType.Information);
                return ResultType.Completed;
            }
            Locale locale = txnData.SelectedLocale;

            Log.WriteTrace("FenviLin.StartSurchargeTask: OnTransactionEvent. ObtainIiasData.", Logger.RecordType.Trace);
            // The application may fail the step before any IIAS call is made.
            ResultType txnEventResult = DeviceApi.OnTransactionEvent(TransactionStep.ObtainIiasData, txnData, cardData);
            if (txnEventResult.IsNotCompleted)
            {
                Log.Write("StartSurchargeTask: Error. Wait for the deferred amounts has failed. " + txnEventResult, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.StartSurchargeTask: OnTransactionResult. ObtainIiasData.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ObtainIiasData,
                    txnEventResult, GetDeviceErrorMessage(txnEventResult.Code, locale), txnData);
            }

            Log.WriteTrace("FenviLin.ObtainCardIiasData: Performing IIAS calls.", Logger.RecordType.Trace);
            IiasAmountsData amounts;
            try
            {
                // Any exception from the IIAS lookup becomes a Rejected result with the generic
                // TransactionError display text.
                amounts = GetIiasAmounts(txnData, cardData, locale, iiasCallback, iiasFromServer);
            }
            catch (Exception e)
            {
                Log.Write("ObtainCardIiasData: Error. IIAS call to the server has failed. " + e.Message, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ObtainCardIiasData: OnTransactionResult. ObtainIiasData.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ObtainIiasData,
                    new ResultType { Code = CommandStatusType.Rejected, Message = "Unable to obtain IIAS data. " + e.Message }, locale.TransactionError, txnData);
            }
            // Stored before the health-card check, so amounts from non-health cards are kept too.
            txnData.IiasAmounts = amounts;
            // Missing amounts and empty industry-specific parameters are logged as N/A.
            Log.Write(string.Format("ObtainCardIiasData: IsHealthCard: {0}, Amount: {1}, SalesTax: {2}, IndustrySpecifics: {3}.", amounts.IsHealthCard,
                    amounts.Amount != null ? amounts.Amount.Value.ToString("C") : "N/A",
                    amounts.SalesTax != null ? amounts.SalesTax.Value.ToString("C") : "N/A",
                    amounts.IndustrySpecificParams.Count != 0 ? string.Join(", ", amounts.IndustrySpecificParams.Select(isp => isp.Key + ": " + isp.Value)) : "N/A"),
                    Logger.RecordType.Information);
            if (!txnData.IiasAmounts.IsHealthCard)
            {
                Log.Write("ObtainCardIiasData: IIAS: Not a health card.", Logger.RecordType.Information);
                return ResultType.Completed;
            }
            Log.Write(String.Format("ObtainCardIiasData: IIAS: Health card detected, Amount: {0}, SalesTax: {1}.", txnData.IiasAmounts.Amount.HasValue ? txnData.IiasAmounts.Amount.Value.ToString("C") : "Null", txnData.IiasAmounts.SalesTax.HasValue ? txnData.IiasAmounts.SalesTax.Value.ToString("C") : "Null"), Logger.RecordType.Information);
            // Checked in order: cashback, then a tip from the request or the customer, then a
            // surcharge. Only the first match is reported, so a health card with both cashback and
            // a tip is rejected with the cashback message.
            if (txnData.CashbackAmount != null)
            {
                Log.Write("ObtainCardIiasData: Error. Cashback is not allowed on the health card.", Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ObtainCardIiasData: OnTransactionResult. ObtainIiasData.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ObtainIiasData,
                    new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosCashbackOnHealthCard }, locale.TransactionError, txnData);
            }
            else if (txnData.RequestTipAmount != null || txnData.CustomerTipAmount != null)
            {
                Log.Write("ObtainCardIiasData: Error. Tip is not allowed on the health card.", Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ObtainCardIiasData: OnTransactionResult. ObtainIiasData.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ObtainIiasData,
                    new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosTipOnHealthCard }, locale.TransactionError, txnData);
            }
            else if (txnData.RequestSurchargeAmount != null)
            {
                Log.Write("ObtainCardIiasData: Error. Surcharge is not allowed on the health card.", Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.ObtainCardIiasData: OnTransactionResult. ObtainIiasData.", Logger.RecordType.Trace);
                return DeviceApi.OnTransactionResult(TransactionStep.ObtainIiasData,
                    new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosSurchargeOnHealthCard }, locale.TransactionError, txnData);
            }
            // A health card with none of these extra amounts goes on with its IIAS amounts stored.
            return ResultType.Completed;
        }
    }
}
