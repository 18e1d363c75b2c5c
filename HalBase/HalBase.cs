/*
 * Reads a payment card for a transaction and turns every failure into a rejected card result with
 * a message for the POS and one for the device. AcceptCard is the entry point: it picks keyed
 * entry or the card reader, then checks entry mode and cashback rules on the card it gets.
 * ReadCard loops on DeviceApi.ReadCard, changing the prompt and fallback mode until a card is
 * accepted or a terminal result is returned. Every read is bracketed by ReadCardBegin and
 * ReadCardEnd steps sent through ProcessEvent or DeviceApi.OnTransactionResult.
 * GetCardEntryErrorMessage maps read results and status codes to localized message pairs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Threading;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using TaldeTo;
using NorlaZa;
using Transact = TaldeTo.Transact;

namespace FenviLin
{
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Derived classes build the device API from the INI settings, communication settings and
        /// logger; the DeviceApi used throughout this class is of this type.
        /// </summary>
        public abstract IDeviceApi CreateDeviceApi(IniConfig ini, CommConfig commConfig, Logger log);
        public abstract Assembly GetAssembly();

        private const string CancellationNotAllowedMessage = "Cancellation is not allowed at the moment.";

        #region Fields

        private ResponseSession _formSession;

        #endregion

        #region Methods. Transaction

        /// <summary>
        /// Returns either the card read from the device or keyed in, or a CardData whose Result is
        /// not completed. Errors raised as ErrorException or any other exception are caught and
        /// turned into error results, so callers only ever need to check Result.
        /// </summary>
        private CardData AcceptCard(HalTransactionData txnData, CardData cardData)
        {
            Debug.Assert(txnData != null, "AcceptCard: txnData is expected to be not null.");

            // When txnData.IsManualEnabled is false this local is true and the card reader path
            // runs; when it is true, keyed entry runs instead.
            var isManualEnabled = !txnData.IsManualEnabled;
            Locale locale = txnData.SelectedLocale;

            try
            {
                // The configuration check runs inside the try, so its rejection is reported to the
                // device through ReadCardErrorResponse like any other failure.
                if (!Config.DeviceConfig.IsDeviceConfigured)
                    return ReadCardErrorResponse(new ResultType { Code = CommandStatusType.Rejected, Message = "The device is not properly configured" }, locale.TransactionError, txnData);

                if (isManualEnabled)
                {
                    Log.WriteTrace("FenviLin.AcceptCard: AcceptCard.", Logger.RecordType.Trace);

                    // ReadCard may return a fresh CardData, so the local is replaced and the
                    // caller's instance is not used after this point.
                    cardData = ReadCard(txnData, cardData);

                    // CardEntryData is taken before the result check, but it is only dereferenced
                    // after the check. On failure it may be missing, and ReadCardErrorResponse
                    // then falls back to code-based messages.
                    CardEntryResult cardEntryResult = cardData.CardEntryData;
                    ResultType result = cardData.Result;
                    if (result.IsNotCompleted)
                    {
                        Log.Write("AcceptCard: Error. Failed to read the card. " + result, Logger.RecordType.Error);
                        return ReadCardErrorResponse(result, null, txnData, cardData);
                    }

                    var cardReadResult = cardEntryResult.CardReadResult;
                    // ReadCard accepts blocked applications and blocked cards so that it can leave
                    // its loop. The rejection happens here, and both cases show the same
                    // blocked-application device message.
                    if (cardReadResult == CardReadResultType.ApplicationBlocked)
                    {
                        Log.Write("AcceptCard: Error. Application blocked, terminating transaction.", Logger.RecordType.Error);
                        return ReadCardErrorResponse(result, locale.DeclinedAppBlocked, txnData, cardData);
                    }

                    if (cardReadResult == CardReadResultType.CardBlocked)
                    {
                        Log.Write("AcceptCard: Error. Card blocked, terminating transaction.", Logger.RecordType.Error);
                        return ReadCardErrorResponse(result, locale.DeclinedAppBlocked, txnData, cardData);
                    }
                }
                else
                {
                    Log.WriteTrace("FenviLin.AcceptCard: AcceptKeyedCard.", Logger.RecordType.Trace);

                    // ReadKeyedCard reports failures by throwing ErrorException. Those are handled
                    // by the catch below rather than here, so this check only covers a result that
                    // is not completed and is returned without a throw.
                    cardData = ReadKeyedCard(txnData);
                    if (cardData.Result.IsNotCompleted)
                    {
                        Log.Write("AcceptCard: Error. Failed to read the keyed card. " + cardData.Result, Logger.RecordType.Error);
                        return ReadCardErrorResponse(cardData.Result, null, txnData, cardData);
                    }
                }

                CardEntryMode entryMode = cardData.PosEntryMode;
                // This applies only to swipe or keyed entry. For example, an Msr entry with debit,
                // credit, loyalty and gift all disabled is rejected as InvalidRequest, while a
                // contact EMV entry under the same settings passes on.
                if ((entryMode == CardEntryMode.Msr || entryMode == CardEntryMode.Keyed) &&
                    (!txnData.IsDebitEnabled && !txnData.IsCreditEnabled && !txnData.IsLoyaltyCardEnabled) && !txnData.IsGiftCardEnabled)
                {
                    Log.Write("AcceptCard: Error. All card types is disabled, unable to perform a transaction.", Logger.RecordType.Error);
                    return ReadCardErrorResponse(
                        new ResultType { Code = CommandStatusType.InvalidRequest, Message = "All card types is disabled" }, null, txnData, cardData);
                }

                // Cashback set before the card is read needs a card that prompts for cashback, and
                // for contactless entry it also needs IsCashbackEnabledOnContactless. For example,
                // cashback 5 on a tap with that flag off is rejected; cashback 0 or null skips the
                // check.
                if ((txnData.CashbackAmount != null && txnData.CashbackAmount != 0) &&
                    !(cardData.PromptForCashback && (!cardData.PosEntryMode.IsContactless() || Config.ProcessorConfig.IsCashbackEnabledOnContactless)))
                {
                    Log.Write("AcceptCard: Error. Cashback is requested before the card entry, but it is not allowed for the card.", Logger.RecordType.Error);
                    return ReadCardErrorResponse(new ResultType { Code = CommandStatusType.InvalidRequest, Message = locale.PosCashbackNotSupported }, 
                        locale.CashbackNotSupported, txnData, cardData);
                }

                return cardData;
            }
            catch (ErrorException ex)
            {
                // The exception carries its own result code, description and device message, so a
                // keyed-entry cancellation reaches the device with the cancellation text chosen in
                // ReadKeyedCard.
                return ReadCardErrorResponse(new ResultType { Code = ex.ResultCode, Message = ex.Description }, ex.DeviceMessage, txnData);
            }
            catch (Exception ex)
            {
                // Any other exception becomes InternalFailure with no device message and no card
                // data, so the device text comes from the code-based branch of
                // GetCardEntryErrorMessage.
                return ReadCardErrorResponse(new ResultType { Code = CommandStatusType.InternalFailure, Message = ex.Message }, null, txnData);
            }
        }

        /// <summary>
        /// Reports a failed read as the ReadCardEnd step and builds the CardData returned to the
        /// caller. If OnTransactionResult completes, the result is a plain Rejected carrying the
        /// POS message. If it does not complete (for example it was cancelled), that result is
        /// returned as is.
        /// </summary>
        private CardData ReadCardErrorResponse(ResultType txnResult, string deviceMessage, HalTransactionData txnData, CardData cardData = null)
        {
            Locale locale = txnData.SelectedLocale;
            Log.Write("ReadCardErrorResponse: Card read error: " + txnResult, Logger.RecordType.Error);
            ReplyMessageType errorMessage;
            // The read result only picks the message when card entry data exists. Otherwise the
            // enum's default value is passed and the message depends on the status code and the
            // given device message.
            if (cardData != null && cardData.CardEntryData != null)
                errorMessage = GetCardEntryErrorMessage(txnResult, cardData.CardEntryData.CardReadResult, deviceMessage, locale);
            else
                errorMessage = GetCardEntryErrorMessage(txnResult, default(CardReadResultType), deviceMessage, locale);

            Log.WriteTrace("FenviLin.ReadCardErrorResponse: OnTransactionResult.", Logger.RecordType.Trace);
            ResultType onTxnResult = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd, 
                new ResultType { Code = txnResult.Code, Message = errorMessage.Pos }, errorMessage.Device, txnData, cardData);

            // The returned CardData has only Result set, so callers do not see the card entry data
            // after an error.
            return new CardData { Result = onTxnResult.IsCompleted ? new ResultType { Code = CommandStatusType.Rejected, Message = errorMessage.Pos } : onTxnResult };
        }

        /// <summary>
        /// Loops until the device returns an accepted read or a result that ends the read. On each
        /// pass it raises ReadCardBegin, reads the card and classifies the read. Fallback and
        /// prompt changes carry into the next pass, and some outcomes report a message through
        /// OnTransactionResult before reading again.
        /// </summary>
        private CardData ReadCard(HalTransactionData txnData, CardData cardData)
        {
            ResultType result;
            CardEntryMode entryMode;
            CardEntryResult cardEntryResult;

            Locale locale = txnData.SelectedLocale;
            // Line breaks in the entry prompt are flattened to spaces before the prompt is passed
            // to the device read.
            string entryPrompt = txnData.GetEntryPrompt(false, locale).Replace('\n', ' ');
            FallbackType fallback = FallbackType.None;

            var transConfig = Config.TransConfig;
            CallbackAsTask<string> promptCallback = txnData.StatusUpdate;
            bool cardDataIsValid;
            if (cardData == null)
            {
                // With no card data supplied, an empty Rejected CardData is created. The first
                // ReadCardBegin event then receives null, because cardDataIsValid is false until
                // the first read completes.
                cardData = new CardData { Result = new ResultType { Code = CommandStatusType.Rejected } };
                cardDataIsValid = false;
            }
            else
                cardDataIsValid = true;

            bool cardAccepted = false;
            while (true)
            {
                if (!ProcessEvent(TransactionStep.ReadCardBegin, txnData, cardDataIsValid ? cardData : null, out result))
                    return new CardData { Result = result };

                cardEntryResult = DeviceApi.ReadCard(txnData, fallback, entryPrompt);
                // From the first read on, later ReadCardBegin events on repeat passes receive the
                // card data filled by the earlier read.
                cardDataIsValid = true;
                result = cardEntryResult.Result;
                if (result.IsNotCompleted)
                {
                    // A failed device read ends the loop with only the result and the device
                    // message set. AcceptCard then sees no card entry data and picks its message
                    // by status code.
                    ReplyMessageType errorMessage = GetCardEntryErrorMessage(result, cardEntryResult.CardReadResult, null, locale);
                    return new CardData { Result = result, DeviceMessage = errorMessage.Device };
                }

                entryMode = cardEntryResult.PosEntryMode;

                // The same cardData instance is updated on every pass, so the accepted read's
                // entry data is the one that stays.
                cardData.CardEntryData = cardEntryResult;

                // A fallback request only holds while the customer swipes. Any other entry mode on
                // the next pass clears it.
                if (fallback != FallbackType.None && entryMode != CardEntryMode.Msr)
                    fallback = FallbackType.None;

                // The brand comes from the selected AID when the chip supplied one, otherwise from
                // the PAN BIN, otherwise Brand.Default.
                if (!string.IsNullOrEmpty(cardData.CardEntryData.SelectedAid))
                    cardData.CardBrand = transConfig.GetBrandByRid(cardData.CardEntryData.SelectedAid);
                else if (!string.IsNullOrEmpty(cardData.Pan))
                    cardData.CardBrand = transConfig.GetBrandByPanBin(cardData.Pan);
                else
                    cardData.CardBrand = Brand.Default;

                CardReadResultType cardReadResult = cardEntryResult.CardReadResult;
                switch (cardReadResult)
                {
                    // These results stop the loop at once. If the ReadCardEnd event completes, a
                    // Completed CardData with only the entry data is returned, and AcceptCard
                    // carries on with that.
                    case CardReadResultType.CardNotSupported:
                    case CardReadResultType.CardExpired:
                    case CardReadResultType.ContactlessLimitExceeded:
                        return ProcessEvent(TransactionStep.ReadCardEnd, txnData, cardData, out result)
                            ? new CardData { Result = ResultType.Completed, CardEntryData = cardEntryResult }
                            : new CardData { Result = result, CardEntryData = cardEntryResult };

                    // A terminal decline is returned as Rejected with a description of the read
                    // result and the localized decline text, without raising ReadCardEnd.
                    case CardReadResultType.DeclinedByTerminal:
                        return new CardData 
                        {
                            Result = new ResultType { Code = CommandStatusType.Rejected, Message = GetCardEntryErrorDescription(cardReadResult, locale) }, 
                            DeviceMessage = locale.DeclinedMessage,
                            CardEntryData = cardEntryResult
                        };

                    // The card asked for another interface, so only the prompt changes and the
                    // loop reads again.
                    case CardReadResultType.TryAnotherInterface:
                        entryPrompt = locale.PosTapNotSupported;
                        Log.Write("ReadCard: Tap not supported by the card, the card must be inserted or swiped.", Logger.RecordType.Information);
                        break;

                    default:
                        // The next four branches handle an entry mode the transaction does not
                        // allow. Each reports a localized message at ReadCardEnd, prefixes the
                        // prompt and reads again; it returns only if the report does not complete.
                        if (!txnData.IsMsrEnabled && entryMode == CardEntryMode.Msr)
                        {
                            Log.Write("ReadCard: Error. Swipe not allowed.", Logger.RecordType.Information);
                            entryPrompt = "Swipe Disabled. " + entryPrompt;
                            Log.WriteTrace("FenviLin.ReadCard: OnTransactionResult. ReadCardEnd.", Logger.RecordType.Trace);
                            if ((result = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd,
                                ResultType.Completed, locale.SwipeNotSupported, txnData, cardData)).IsNotCompleted)
                                return new CardData { Result = result, CardEntryData = cardEntryResult };
                        }
                        else if (!txnData.IsEmvEnabled && entryMode == CardEntryMode.ContactEmv)
                        {
                            Log.Write("ReadCard: Error. Insertion not allowed.", Logger.RecordType.Information);
                            entryPrompt = "Insertion Disabled. " + entryPrompt;
                            // An inserted card must be removed before the next read, so a failed
                            // removal ends the read with that result.
                            if ((result = DeviceApi.RemoveCard(txnData, cardData)).IsNotCompleted)
                                return new CardData { Result = result, CardEntryData = cardEntryResult };
                            Log.WriteTrace("FenviLin.ReadCard: OnTransactionResult. ReadCardEnd.", Logger.RecordType.Trace);
                            if ((result = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd,
                                ResultType.Completed, locale.InsertionNotSupported, txnData, cardData)).IsNotCompleted)
                                return new CardData { Result = result, CardEntryData = cardEntryResult };
                        }
                        else if (txnData.ContactlessMode == ContactlessType.None && entryMode.IsContactless())
                        {
                            Log.Write("ReadCard: Error. Contactless tap not allowed.", Logger.RecordType.Information);
                            entryPrompt = "Tap Disabled. " + entryPrompt;
                            Log.WriteTrace("FenviLin.ReadCard: OnTransactionResult. ReadCardEnd.", Logger.RecordType.Trace);
                            if ((result = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd,
                                ResultType.Completed, locale.TapNotSupported, txnData, cardData)).IsNotCompleted)
                                return new CardData { Result = result, CardEntryData = cardEntryResult };
                        }
                        else if (txnData.ContactlessMode == ContactlessType.MSD && entryMode == CardEntryMode.ContactlessEmv)
                        {
                            Log.Write("ReadCard: Error. Contactless EMV tap not allowed.", Logger.RecordType.Information);
                            entryPrompt = "EMV Tap Disabled. " + entryPrompt;
                            Log.WriteTrace("FenviLin.ReadCard: OnTransactionResult. ReadCardEnd.", Logger.RecordType.Trace);
                            if ((result = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd,
                                ResultType.Completed, locale.EmvTapNotSupported, txnData, cardData)).IsNotCompleted)
                                return new CardData {Result = result, CardEntryData = cardEntryResult};
                        }
                        else if (cardReadResult == CardReadResultType.ChipReaderFailure
                                || cardReadResult == CardReadResultType.ChipError
                                || cardReadResult == CardReadResultType.BadCard
                                || cardReadResult == CardReadResultType.BadTrackData)
                        {
                            // A chip or track failure on a swipe does not start a fallback. The
                            // break leaves the switch with the card not accepted, so the swipe is
                            // simply read again.
                            if (entryMode == CardEntryMode.Msr)
                                break;

                            Log.Write("ReadCard: Technical fallback detected.", Logger.RecordType.Information);
                            // A chip failure switches to technical fallback with a swipe prompt.
                            // An inserted card must come out first; if removal fails, the error is
                            // reported and the read ends.
                            fallback = FallbackType.FallbackTech;
                            entryPrompt = locale.PosSwipeFallbackTech;
                            if (entryMode == CardEntryMode.ContactEmv && (result = DeviceApi.RemoveCard(txnData, cardData)).IsNotCompleted)
                            {
                                var removeResult = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd,
                                    ResultType.Completed, locale.TransactionError, txnData, cardData);
                                // If the TransactionError report completes, the failed removal
                                // result is returned; otherwise the report's own result is
                                // returned.
                                return new CardData { Result = removeResult.IsCompleted ? result : removeResult};
                            }
                        }
                        else if (cardReadResult == CardReadResultType.CandidatesListEmpty
                                || cardReadResult == CardReadResultType.CardNotSupported)
                        {
                            Log.Write("ReadCard: MSR fallback detected.", Logger.RecordType.Information);
                            // An empty candidate list switches to MSR fallback and prompts for a
                            // swipe on the next pass.
                            fallback = FallbackType.FallbackMSR;
                            entryPrompt = locale.PosSwipeFallbackMsr;
                        }
                        else if (cardReadResult == CardReadResultType.ApplicationBlocked
                                || cardReadResult == CardReadResultType.CardBlocked)
                        {
                            // Blocked cards are accepted here so the loop ends. AcceptCard then
                            // inspects the read result and rejects the transaction.
                            cardAccepted = true;
                        }
                        else if (cardReadResult != CardReadResultType.Success)
                        {
                            // Any other unsuccessful read result is rejected with its description.
                            // The ReadCardEnd report's result is returned instead only when that
                            // report itself does not complete.
                            result = new ResultType(CommandStatusType.Rejected, GetCardEntryErrorDescription(cardReadResult, locale));
                            var cardReadResult2 = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd, result,
                                locale.TransactionError, txnData, cardData);
                            return new CardData
                            {
                                Result = cardReadResult2.IsCompleted ? result : cardReadResult2,
                                DeviceMessage = locale.TransactionError,
                                CardEntryData = cardEntryResult
                            };
                        }
                        else
                        {
                            // A successful read is handed to the processing method for its entry
                            // mode. The two contactless modes are processed separately, and MSD
                            // and swipe processing also get the status-update callback.
                            switch (cardData.PosEntryMode)
                            {
                                case CardEntryMode.ContactEmv:
                                    ProcessEmvCardData(txnData, cardData);
                                    break;

                                case CardEntryMode.ContactlessMsd:
                                    ProcessCtlsMsdCardData(txnData, cardData, promptCallback);
                                    break;

                                case CardEntryMode.Msr:
                                    ProcessMsrCardData(txnData, cardData, promptCallback);
                                    break;

                                case CardEntryMode.ContactlessEmv:
                                    ProcessEmvCtlsCardData(txnData, cardData);
                                    break;

                                default:
                                    // An entry mode with no processing method ends the read, after
                                    // reporting TransactionError to the device.
                                    var readCardEnd = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd,
                                        ResultType.Completed, locale.TransactionError, txnData, cardData);

                                    return new CardData
                                    {
                                        Result =
                                            readCardEnd.IsCompleted
                                                ? new ResultType
                                                {
                                                    Code = CommandStatusType.Rejected,
                                                    Message = $"Transaction error, the card entry mode '{cardData.PosEntryMode}' is not supported."
                                                }
                                                : readCardEnd,
                                        DeviceMessage = locale.TransactionError,
                                        CardEntryData = cardEntryResult
                                    };
                            }

                            cardAccepted = true;
                        }
                        break;
                }

                if (cardAccepted)
                    break;
            }

            cardData.Fallback = entryMode == CardEntryMode.Msr
                                    ? cardData.ServiceCode != null && !cardData.ServiceCode.IsWithChip
                                        ? fallback
                                        : FallbackType.None
                                    : FallbackType.None;

            cardData.Fallback = entryMode == CardEntryMode.ContactlessEmv ? FallbackType.None : fallback;

            // Only a Successful read gets encrypted card data. A blocked card leaves the loop
            // without it.
            if (cardEntryResult.CardReadResult == CardReadResultType.Success)
                cardData.EncryptedCardData = DeviceApi.GetEncryptedData(txnData, cardData);

            cardData.Result = ResultType.Completed;
            // The final ReadCardEnd event decides the outcome. If it fails, a new CardData holding
            // the event's result and the entry data replaces the filled one.
            var successReadCardEndResult = ProcessEvent(TransactionStep.ReadCardEnd, txnData, cardData, out result)
                ? cardData
                : new CardData { Result = result, CardEntryData = cardEntryResult };

            return successReadCardEndResult;
        }

        /// <summary>
        /// Raises a transaction step event and returns true when it completes. Otherwise it reports
        /// the failure for the same step, with a device message derived from the result code, and
        /// returns false.
        /// </summary>
        private bool ProcessEvent(TransactionStep step, TransactionData txnData, CardData cardData, out ResultType result)
        {
            // Wait until the data has been read and the main transaction can be continued.
            Log.WriteTrace($"FenviLin.ProcessEvent: OnTransactionEvent. {step}.", Logger.RecordType.Trace);
            result = DeviceApi.OnTransactionEvent(step, txnData, cardData);
            if (result.IsCompleted) return true;

            Log.Write("ReadCard: Error. Wait for the deferred amounts has failed. " + result, Logger.RecordType.Error);
            Log.WriteTrace($"FenviLin.ProcessEvent: OnTransactionResult. {step}.", Logger.RecordType.Trace);
            var readCardBegin = DeviceApi.OnTransactionResult(step, result, GetDeviceErrorMessage(result.Code, txnData.SelectedLocale), txnData, cardData);
            // The reported result replaces the event's failure only when the report itself does
            // not complete. For example, a Cancelled report overrides a failed event, while a
            // completed report keeps the event's failure.
            if (readCardBegin.IsNotCompleted) result = readCardBegin;
            return false;
        }

        /// <summary>
        /// Runs keyed card entry with the same ReadCardBegin and ReadCardEnd steps as ReadCard.
        /// Every failure is reported and then thrown as ErrorException, which AcceptCard turns into
        /// an error result.
        /// </summary>
        private CardData ReadKeyedCard(HalTransactionData txnData)
        {
            Locale locale = txnData.SelectedLocale;

            CallbackAsTask<string> promptCallback = txnData.StatusUpdate;
            // The keyed-entry prompt is sent before the ReadCardBegin event.
            promptCallback.Invoke(locale.PosKeyedCardEntry);

            Log.WriteTrace("FenviLin.AcceptKeyedCard: OnTransactionEvent. ReadCardBegin.", Logger.RecordType.Trace);
            // No card data exists yet, so the begin event and its failure report both receive
            // null.
            var result = DeviceApi.OnTransactionEvent(TransactionStep.ReadCardBegin, txnData, null);
            if (result.IsNotCompleted)
            {
                Log.Write("AcceptKeyedCard: Error. Wait for the deferred amounts has failed. " + result, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.AcceptKeyedCard: OnTransactionResult. AcceptCardEnd.", Logger.RecordType.Trace);
                var reportResult = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd, result, GetDeviceErrorMessage(result.Code, locale), txnData, null);
                if (reportResult.IsNotCompleted) result = reportResult;
                throw new ErrorException("2", "Error", result.Message, result.Code, null, "E");
            }

            KeyedData keyedData = DeviceApi.ReadKeyedCard(txnData);
            // Customer cancellation, attendant cancellation and lost connection each get their own
            // POS and device texts. Any other unfinished keyed result is thrown as a customer
            // Cancelled.
            if (keyedData.Result.Code == CommandStatusType.Cancelled)
                throw new ErrorException("2", "Error", locale.PosTransactionCancelledByCustomer, CommandStatusType.Cancelled, locale.TransactionCancelled, "E");

            if (keyedData.Result.Code == CommandStatusType.CancelledByAttendant)
                throw new ErrorException("2", "Error", locale.PosTransactionCancelledByAttendant, CommandStatusType.CancelledByAttendant, locale.TransactionCancelledByAttendant, "E");

            if (keyedData.Result.Code == CommandStatusType.ConnectionLost)
                throw new ErrorException("2", "Error", locale.PosDeviceConnectionLost, CommandStatusType.ConnectionLost, locale.PosDeviceConnectionLost, "E");

            if (keyedData.Result.IsNotCompleted)
                throw new ErrorException("2", "Error", locale.TransactionError, CommandStatusType.Cancelled, locale.TransactionCancelled, "E");

            var cardData = new CardData
            {
                Result = ResultType.Completed,
                KeyedEntryResponse = keyedData,
                SelectedLocale = locale
            };

            // The encrypted data is fetched for the new CardData before ProcessKeyedCardData runs.
            var encryptedData = DeviceApi.GetEncryptedData(txnData, cardData);
            cardData.EncryptedCardData = encryptedData;

            ProcessKeyedCardData(txnData, cardData, promptCallback);

            Log.WriteTrace("FenviLin.AcceptCardImpl: OnTransactionEvent. ReadCardEnd.", Logger.RecordType.Trace);
            result = DeviceApi.OnTransactionEvent(TransactionStep.ReadCardEnd, txnData, cardData);
            if (result.IsNotCompleted)
            {
                Log.Write("AcceptCardImpl: Error. Wait for the deferred amounts has failed. " + result, Logger.RecordType.Error);
                Log.WriteTrace("FenviLin.AcceptCardImpl: OnTransactionResult. ReadCardEnd.", Logger.RecordType.Trace);
                // The end-step failure is reported without the card data that was just built.
                var reportResult = DeviceApi.OnTransactionResult(TransactionStep.ReadCardEnd, result, GetDeviceErrorMessage(result.Code, locale), txnData, null);
                if (reportResult.IsNotCompleted) result = reportResult;
                throw new ErrorException("2", "Error", result.Message, result.Code, null, "E");
            }
            return cardData;
        }

        /// <summary>
        /// Maps a read result, or failing that a status code, to a POS and device message pair. A
        /// read result with its own case always wins over the status code. In the fallback branch
        /// the POS text is the result's own message, and the device text comes from the locale or
        /// from deviceMessage.
        /// </summary>
        private static ReplyMessageType GetCardEntryErrorMessage(ResultType result, CardReadResultType cardReadResult, string deviceMessage, Locale locale)
        {
            switch (cardReadResult)
            {
                case CardReadResultType.ApplicationBlocked:
                    return new ReplyMessageType { Pos = locale.PosDeclinedAppBlocked, Device = locale.DeclinedAppBlocked };

                case CardReadResultType.ChipError:
                    return new ReplyMessageType { Pos = locale.PosChipError, Device = locale.BadCardRead };

                case CardReadResultType.ChipReaderFailure:
                    return new ReplyMessageType { Pos = locale.PosReaderError, Device = locale.ReaderError };

                case CardReadResultType.BadCard:
                    return new ReplyMessageType { Pos = locale.PosBadCard, Device = locale.BadCard };

                case CardReadResultType.TooManyBadSwipes:
                    return new ReplyMessageType { Pos = locale.PosTooManyBadSwipes, Device = locale.TooManyBadSwipes };

                case CardReadResultType.CardRemoved:
                    return new ReplyMessageType { Pos = locale.PosCardRemoved, Device = locale.CardRemoved };

                case CardReadResultType.TimedOut:
                    return new ReplyMessageType { Pos = locale.PosTimeoutError, Device = locale.TimeoutError };

                case CardReadResultType.CandidatesListEmpty:
                    return new ReplyMessageType { Pos = locale.PosCandidatesListEmpty, Device = locale.CandidatesListEmpty };

                case CardReadResultType.CancelledByCustomer:
                    return new ReplyMessageType { Pos = locale.PosTransactionCancelledByCustomer, Device = locale.TransactionCancelled };

                case CardReadResultType.CardNotSupported:
                    return new ReplyMessageType { Pos = locale.PosCardNotSupported, Device = locale.CardNotSupported };

                case CardReadResultType.CardExpired:
                    return new ReplyMessageType { Pos = locale.PosCardExpired, Device = locale.CardExpired };

                case CardReadResultType.CardBlocked:
                    return new ReplyMessageType { Pos = locale.PosCardBlocked, Device = locale.CardBlocked };

                case CardReadResultType.DeclinedByTerminal:
                    return new ReplyMessageType { Pos = locale.PosDeclinedByTerminal, Device = locale.DeclinedMessage };

                default:
                    switch (result.Code)
                    {
                        case CommandStatusType.Cancelled:
                            return new ReplyMessageType { Pos = result.Message, Device = locale.TransactionCancelled };

                        case CommandStatusType.CancelledByAttendant:
                            return new ReplyMessageType { Pos = result.Message, Device = locale.TransactionCancelledByAttendant };

                        case CommandStatusType.NoResponse:
                        case CommandStatusType.ConnectionLost:
                            return new ReplyMessageType { Pos = result.Message, Device = locale.PosDeviceConnectionLost };

                        default:
                            // With no specific code, the caller's device message is used. If that
                            // is null, the generic transaction error text is used.
                            return new ReplyMessageType { Pos = result.Message, Device = deviceMessage ?? locale.TransactionError };
                    }
            }
        }
        #endregion
    }
}
