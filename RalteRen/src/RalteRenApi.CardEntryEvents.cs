/*
 * Handles transaction steps for a card reader and turns what the reader returns into card-entry
 * results. OnTransactionEvent sends each step to a handler. Preparation first checks the reader's
 * status, soft-resets it and ends any earlier transaction, then writes only the configuration
 * values that differ from what the device reports. Read-card handlers set the transaction type and
 * amount before the card is read, and show status messages after the read. Static helpers map
 * reader exit codes to result types and messages, and pull the PAN, service code, expiry and CVM
 * method from tag lists or track strings. The tip and cashback handlers set a shared
 * TransactionContext flag under TransactionContextLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using static DeviceFramework.CommonTypes.Msr;
using DeviceFramework.Data;
using FenviLin;

namespace RalteRen
{
    public partial class RalteRenApi
    {
        /// <summary>
        /// Checks the flag tags in a fixed order, and the first one whose ASCII value is "1"
        /// decides the result. For example, if both 101C and 101B are "1", the result is NoCvm and
        /// 101B is never read. Each tag is cast straight to byte[], so a flag tag must carry a byte
        /// array value.
        /// </summary>
        private static CvmMethodType? GetSelectedCvm(List<Parameter> tags)
        {
            //If the card was not read using a magstripe or we require offline pin, and the
            //card actually supports offline pin and the remaining pin attempts is not zero, then StartCard returns OPOS.
            //We do not want to distinguish between the scenarios where offline pin was requested and one where it was not,
            //but was allowed and the card supports it, as in both cases the conditions are the same.
            //If the remaining attempts is zero, then the terminal creates a candidate list without any opos application. 
            if (tags.GetParameter("101D") is Parameter oposFlag && Encoding.ASCII.GetString((byte[])oposFlag.Value) == "1") return CvmMethodType.NotPerformed;
            // Only reached when 101D is absent or not "1".
            if (tags.GetParameter("101C") is Parameter cdcvmFlag && Encoding.ASCII.GetString((byte[])cdcvmFlag.Value) == "1") return CvmMethodType.NoCvm;
            if (tags.GetParameter("101B") is Parameter onlinePinFlag && Encoding.ASCII.GetString((byte[])onlinePinFlag.Value) == "1") return CvmMethodType.PinOnlineEnciphered;
            if (tags.GetParameter("1002") is Parameter sigFlag && Encoding.ASCII.GetString((byte[])sigFlag.Value) == "1") return CvmMethodType.Signature;
            if (tags.GetParameter("100F") is Parameter offlinePinFlag && Encoding.ASCII.GetString((byte[])offlinePinFlag.Value) == "1") return CvmMethodType.PinByIccEnciphered;

            //If we get here then the CVM might potentially be one of:
            //- no cvm required
            //- n/a
            //- fail cvm, i.e. selected CVM not present in card
            //- unknown, including plaintext offline pin and enciphered offline pin, where TVR 9B [5] = 0.

            //We use TVR 9B [5] = 1 to indicate that the currently applicable CVM was performed. 
            var cvmPerformed = IsCvmWasPerformed(tags);
            // Only an explicit false gives FailCvm. A null result (tag 9B absent or malformed)
            // falls through to null, the same as a CVM that was performed.
            if (cvmPerformed == false) return CvmMethodType.FailCvm;

            //Otherwise it's one of the remaining CVM types. Setting to NA.
            return null;
        }
        /// <summary>
        /// Returns a three-state answer: null when tag 9B is missing or is not exactly two bytes
        /// long, otherwise whether mask 0x40 is set in its first byte. For example, a first byte of
        /// 0xE8 gives true and 0x80 gives false.
        /// </summary>
        private static bool? IsCvmWasPerformed(List<Parameter> tags)
        {
            var tvr = tags.GetParameterValue<byte[]>("9B");
            // The Length check with ?. covers a null value too, because null?.Length is null and
            // therefore not equal to 2, so tvr[0] is only read on a two-byte array.
            return tvr?.Length != 2 ? null : (bool?)((tvr[0] & (1 << 6)) != 0);
        }
        /// <summary>
        /// Runs three device steps in a fixed order: soft reset, wait for the card to be removed,
        /// then show the transaction-error status. It returns the first result that is not
        /// completed, so a failed reset skips both the wait and the status screen.
        /// </summary>
        private ResultType ResetWaitCardRemovalShowStatus(Locale locale)
        {
            var result = SoftReset(SoftResetType.StopActionDoNotDisplayOffline);
            if (result.IsNotCompleted) return result;

            // Polls for removal at the configured CardRemovalStatusCheckInterval. The status
            // screen is only shown once this wait completes.
            result = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);
            return result.IsCompleted ? ShowStatus(locale.FormSeveralLines, locale.TransactionError, locale) : result;
        }
        /// <summary>
        /// Builds the CardEntryResult from the reader response. For three read outcomes the
        /// caller's result is replaced with a Cancelled result carrying a localized message; every
        /// other outcome keeps the caller's result unchanged.
        /// </summary>
        private static CardEntryResult GetCardEntryResult(ReadCardResponse response, CardReadResultType resultType,
            Locale locale, ResultType result)
        {
            // At most one of these three checks can match, because they test distinct values of
            // the same resultType.
            if (resultType == CardReadResultType.ContactlessLimitExceeded) result = new ResultType
            {
                Code = CommandStatusType.Cancelled,
                Message = locale.PosCtlsTxnLimitExceeded
            };

            if (resultType == CardReadResultType.CancelledByCustomer) result = new ResultType
            {
                Code = CommandStatusType.Cancelled,
                Message = locale.PosTransactionCancelledByCustomer
            };

            if (resultType == CardReadResultType.ChipReaderFailure) result = new ResultType
            {
                Code = CommandStatusType.Cancelled,
                Message = locale.PosReaderError
            };
            // The entry mode is derived from the response's CardSource, and the raw track strings
            // are copied across as received.
            return new CardEntryResult
            {
                Result = result,
                CardReadTime = response.ResponseTime,
                CardReadResult = resultType,
                PosEntryMode = GetPosEntryModeCode(response.CardSource),
                Track1 = response.Track1,
                Track2 = response.Track2,
                Track3 = response.Track3
            };
        }
        /// <summary>
        /// Fills PAN, service code and expiry from three sources in turn: EMV tags 5A/5F30/5F24,
        /// then the ASCII track string in tag FF1F, then tag 57. A later source only fills fields
        /// that are still null, so values found earlier are never overwritten. It returns as soon
        /// as all three fields are present.
        /// </summary>
        private static TrackParameters GetTrackParameters(List<Parameter> tags)
        {
            // Trailing 'F' characters are padding nibbles in the hex form of the PAN, so they are
            // trimmed.
            var pan = tags.GetParameterValue<byte[]>("5A")?.ToHex().TrimEnd('F');
            // Drops the first hex character of the tag value. For example, two bytes 0x02 0x01
            // give "0201", which becomes "201".
            var serviceCode = tags.GetParameterValue<byte[]>("5F30")?.ToHex().Substring(1);
            var expiry = Emv.GetExpiryDateTime(tags.GetParameterValue<byte[]>("5F24"));

            if (pan != null && serviceCode != null && expiry.HasValue)
                return new TrackParameters
                {
                    Pan = pan,
                    ServiceCode = serviceCode,
                    ExpiryDate = expiry
                };

            // Tag FF1F is decoded as ASCII text and parsed as a track 2 string; any value that is
            // not a byte array would throw on the cast.
            var track2 = tags.GetParameter("FF1F") is Parameter track2Param ? Encoding.ASCII.GetString((byte[])track2Param.Value) : null;
            if (track2 != null)
            {
                var track2T = new Track2(track2);
                if (track2T.IsValid)
                {
                    if (pan == null) pan = track2T.PAN.TrimEnd('F');
                    if (serviceCode == null) serviceCode = track2T.ServiceCode;
                    // A parsed expiry equal to default(DateTime) means no usable date, so it does
                    // not fill the field.
                    if (expiry == null && track2T.ExpirationDate != default(DateTime)) expiry = track2T.ExpirationDate;

                    if (pan != null && serviceCode != null && expiry.HasValue)
                        return new TrackParameters
                        {
                            Pan = pan,
                            ServiceCode = serviceCode,
                            ExpiryDate = expiry
                        };
                }
            }

            var track2Data = tags.GetParameterValue<byte[]>("57")?.ToHex();
            if (track2Data != null)
            {
                // Tag 57 is turned into hex and parsed; a null PAN from the parser means this
                // source contributes nothing.
                var data = new Track2EquivalentData(track2Data);
                if (data.PAN != null)
                {
                    if (pan == null) pan = data.PAN.TrimEnd('F');
                    if (serviceCode == null) serviceCode = data.ServiceCode;
                    if (expiry == null && data.ExpirationDate != default(DateTime)) expiry = data.ExpirationDate;

                    if (pan != null && serviceCode != null && expiry.HasValue)
                        return new TrackParameters
                        {
                            Pan = pan,
                            ServiceCode = serviceCode,
                            ExpiryDate = expiry
                        };
                }
            }

            //return what we have
            return new TrackParameters
            {
                Pan = pan,
                ServiceCode = serviceCode,
                ExpiryDate = expiry
            };
        }
        /// <summary>
        /// Maps a reader exit code to the localized text for the device screen. ButtonPressed and
        /// PinNotEntered show the same good-read text as GoodRead. Both contactless limit codes
        /// share one message, as do ApplicationBlocked and CardBlocked. Codes not listed, such as
        /// InvalidPrompt or EncryptionFailed, get the generic transaction error.
        /// </summary>
        private static string GetDeviceErrorMessage(ReadCardExitType exitType, Locale locale)
        {
            switch (exitType)
            {
                case ReadCardExitType.GoodRead:
                    return locale.GoodCardRead;
                case ReadCardExitType.ButtonPressed:
                    return locale.GoodCardRead;
                case ReadCardExitType.PinNotEntered:
                    return locale.GoodCardRead;
                case ReadCardExitType.DisabledReader:
                    return locale.ReaderError;
                case ReadCardExitType.BadRead:
                    return locale.BadCardRead;
                case ReadCardExitType.Cancelled:
                    return locale.TransactionCancelled;
                case ReadCardExitType.BrandCtlsLimitExceeded:
                    return locale.CtlsTxnLimitExceeded;
                case ReadCardExitType.MaxCtlsLimitExceeded:
                    return locale.CtlsTxnLimitExceeded;
                case ReadCardExitType.BadKeyCard:
                    return locale.BadCard;
                case ReadCardExitType.ApplicationBlocked:
                    return locale.DeclinedAppBlocked;
                case ReadCardExitType.TryAnotherInterface:
                    return locale.TryAnotherInterface;
                case ReadCardExitType.CandidatesListEmpty:
                    return locale.CardNotSupported;
                case ReadCardExitType.CardBlocked:
                    return locale.DeclinedAppBlocked;
                case ReadCardExitType.CardRemoved:
                    return locale.CardRemoved;
                case ReadCardExitType.CardExpired:
                    return locale.CardExpired;
                case ReadCardExitType.CardDataInvalid:
                    return locale.BadCard;
                case ReadCardExitType.Timeout:
                    return locale.TimeoutError;
                default:
                    return locale.TransactionError;
            }
        }
        /// <summary>
        /// Maps a reader exit code to the card-read outcome. Several codes collapse together:
        /// BadRead, CardDataInvalid and Track2ConsistencyFailed become BadCard, and both
        /// contactless limit codes become ContactlessLimitExceeded. Any code without a case, such
        /// as ButtonPressed or PinNotEntered, falls out of the switch to Error.
        /// </summary>
        private static CardReadResultType GetCardReadResult(ReadCardExitType exitType)
        {
            switch (exitType)
            {
                case ReadCardExitType.GoodRead:
                    return CardReadResultType.Success;
                case ReadCardExitType.BadRead:
                    return CardReadResultType.BadCard;
                case ReadCardExitType.Cancelled:
                    return CardReadResultType.CancelledByCustomer;
                case ReadCardExitType.InvalidPrompt:
                    return CardReadResultType.Error;
                case ReadCardExitType.BadKeyCard:
                    return CardReadResultType.CardNotSupported;
                case ReadCardExitType.InvalidRequest:
                    return CardReadResultType.Error;
                case ReadCardExitType.ApplicationBlocked:
                    return CardReadResultType.ApplicationBlocked;
                case ReadCardExitType.TryAnotherInterface:
                    return CardReadResultType.TryAnotherInterface;
                case ReadCardExitType.CandidatesListEmpty:
                    return CardReadResultType.CardNotSupported;
                case ReadCardExitType.DisabledReader:
                    return CardReadResultType.ChipReaderFailure;
                case ReadCardExitType.CardBlocked:
                    return CardReadResultType.CardBlocked;
                case ReadCardExitType.CardRemoved:
                    return CardReadResultType.CardRemoved;
                case ReadCardExitType.CardExpired:
                    return CardReadResultType.CardExpired;
                case ReadCardExitType.CardDataInvalid:
                    return CardReadResultType.BadCard;
                case ReadCardExitType.Timeout:
                    return CardReadResultType.TimedOut;
                case ReadCardExitType.BrandCtlsLimitExceeded:
                    return CardReadResultType.ContactlessLimitExceeded;
                case ReadCardExitType.MaxCtlsLimitExceeded:
                    return CardReadResultType.ContactlessLimitExceeded;
                case ReadCardExitType.Track2ConsistencyFailed:
                    return CardReadResultType.BadCard;
                case ReadCardExitType.EncryptionFailed:
                    return CardReadResultType.Error;
            }

            return CardReadResultType.Error;
        }
        /// <summary>
        /// Decodes packed expiry bytes through their hex text. Two bytes give four digits read as
        /// yyMM, and the result is moved to the last day of that month at 23:59:59. Three bytes
        /// give six digits read as yyMMdd, and the time is set to 23:59:59 on that day. Any other
        /// length, or digits that do not parse, return null.
        /// </summary>
        private static DateTime? GetCardExpiryDate(byte[] expiryDateBytes)
        {
            if (expiryDateBytes == null) return null;
            // BitConverter.ToString gives dash-separated hex pairs, so removing the dashes leaves
            // two digits per byte: bytes 0x12 0x31 become "1231".
            var expiryDateString = BitConverter.ToString(expiryDateBytes).Replace("-", string.Empty);
            if (expiryDateString.Length == 4)
            {
                // The century is taken from the first two digits of the current local year and put
                // in front of the two-digit year, so a card year is always placed in the current
                // century.
                if (DateTime.TryParseExact(DateTime.Now.Year.ToString().Substring(0, 2) + expiryDateString, "yyyyMM",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var expiryDate))
                    return new DateTime(expiryDate.Year, expiryDate.Month,
                        DateTime.DaysInMonth(expiryDate.Year, expiryDate.Month), 23, 59, 59);
            }
            else if (expiryDateString.Length == 6)
            {
                if (DateTime.TryParseExact(DateTime.Now.Year.ToString().Substring(0, 2) + expiryDateString, "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var expiryDate))
                    return new DateTime(expiryDate.Year, expiryDate.Month, expiryDate.Day, 23, 59, 59);
            }

            return null;
        }
        /// <summary>
        /// Quick-chip sources fold into the same entry modes as their full EMV counterparts; any
        /// source not listed gives Unknown.
        /// </summary>
        private static CardEntryMode GetPosEntryModeCode(CardSource cardSource)
        {
            switch (cardSource)
            {
                case CardSource.ContactQuickChip:
                case CardSource.ContactEmv:
                    return CardEntryMode.ContactEmv;
                case CardSource.ContactlessEmv:
                case CardSource.ContactlessQuickChip:
                    return CardEntryMode.ContactlessEmv;
                case CardSource.ContactlessMsd:
                    return CardEntryMode.ContactlessMsd;
                case CardSource.Keyed:
                    return CardEntryMode.Keyed;
                case CardSource.Msr:
                    return CardEntryMode.Msr;
            }

            return CardEntryMode.Unknown;
        }
        /// <summary>
        /// Tries track 2 first, with its start and end sentinels added, and falls back to track 1
        /// only when track 2 does not parse as valid. It returns null when neither track is valid,
        /// and a "." is appended to each string before it is parsed. A null track becomes just "."
        /// because concatenating with null gives the empty string.
        /// </summary>
        private static Tuple<string, string, DateTime> GetCardDataFromTrack(string track1, string track2)
        {
            var track2T = new Track2(AddSentinelsToTrack2(track2) + ".");
            if (track2T.IsValid)
                return new Tuple<string, string, DateTime>(track2T.PAN, track2T.ServiceCode, track2T.ExpirationDate);

            var track1T = new Track1(NormalizeTrack1(track1) + ".");
            return track1T.IsValid
                ? new Tuple<string, string, DateTime>(track1T.PAN, track1T.ServiceCode, track1T.ExpirationDate)
                : null;
        }
        /// <summary>
        /// Adds the '%' start sentinel and the '?' end sentinel only where they are missing, so an
        /// already framed track is unchanged. For example, "B123^X^2512" becomes "%B123^X^2512?".
        /// Null or empty input is returned as is.
        /// </summary>
        private static string NormalizeTrack1(string track1)
        {
            if (string.IsNullOrEmpty(track1)) return track1;
            if (!track1.StartsWith("%")) track1 = "%" + track1;
            if (!track1.EndsWith("?")) track1 += "?";
            return track1;
        }
        /// <summary>
        /// Keyed entry takes priority over everything else. A combined reader in a technical or MSR
        /// fallback allows only MSR. Otherwise each enabled interface is added in the order MSR,
        /// contactless, EMV, and the result may be an empty array if none is enabled.
        /// </summary>
        private static EntryModeType[] GetEntryModes(TransactionData txnData, FallbackType fallback, bool isCombinedReader,
            bool isKeyedEntry)
        {
            if (isKeyedEntry) return new[] { EntryModeType.Keyed };
            if (isCombinedReader && (fallback == FallbackType.FallbackTech || fallback == FallbackType.FallbackMSR))
                return new[] { EntryModeType.Msr };
            var entryModes = new List<EntryModeType>();
            // The entry modes are built by casting the characters 'M', 'C' and 'S' to
            // EntryModeType, so these values depend on the enum's underlying numbers matching
            // those character codes.
            if (txnData.IsMsrEnabled) entryModes.Add((EntryModeType)'M');
            if (txnData.IsContactlessEnabled) entryModes.Add((EntryModeType)'C');
            if (txnData.IsEmvEnabled) entryModes.Add((EntryModeType)'S');
            return entryModes.ToArray();
        }
        /// <summary>
        /// Adds the ';' start sentinel and the '?' end sentinel only where they are missing. For
        /// example, "4111=2512" becomes ";4111=2512?". Null or empty input is returned unchanged.
        /// </summary>
        private static string AddSentinelsToTrack2(string track2)
        {
            if (string.IsNullOrEmpty(track2)) return track2;
            if (!track2.StartsWith(";")) track2 = ";" + track2;
            if (!track2.EndsWith("?")) track2 += "?";
            return track2;
        }
        /// <summary>
        /// Central dispatcher for transaction steps. Steps that have a handler return that
        /// handler's result; every step that only breaks, or is not listed, returns Completed. When
        /// no transaction data is given, the default locale is used for the PIN messages.
        /// </summary>
        public override ResultType OnTransactionEvent(TransactionStep step, TransactionData txnData = null, CardData cardData = null)
        {
            Log.Write($"OnTransactionEvent: Step: {step}");
            var locale = txnData == null ? Locale.Default() : txnData.SelectedLocale;

            switch (step)
            {
                case TransactionStep.BeginTransaction:
                    break;
                case TransactionStep.PrepareTransaction:
                    return OnPrepareTransactionEvent(txnData);
                case TransactionStep.GetTipBegin:
                    return OnTipBeginEvent(txnData, cardData);
                case TransactionStep.GetTipEnd:
                    break;
                case TransactionStep.GetCashbackBegin:
                    return OnCashbackBeginEvent(txnData, cardData);
                case TransactionStep.GetCashbackEnd:
                    break;
                case TransactionStep.ReadCardBegin:
                    return OnReadCardBeginEvent(txnData, cardData);
                case TransactionStep.ReadCardEnd:
                    return OnReadCardEndEvent(txnData, cardData);
                case TransactionStep.ConfirmCardPresent:
                    return OnConfirmCardPresent(txnData, cardData);
                case TransactionStep.WaitForDeferredAmounts:
                    return OnWaitForDeferredAmounts(txnData, cardData);
                case TransactionStep.QuickChipSequence:
                    return QuickChipSequence(txnData, cardData);
                case TransactionStep.GatheringCollectionsStart:
                    break;
                case TransactionStep.GatheringCollectionsEnd:
                    break;
                case TransactionStep.DataCollectionPrompt:
                    break;
                case TransactionStep.ConfirmSurcharge:
                    return OnConfirmSurchargeEvent(txnData, cardData);
                case TransactionStep.ConfirmConvenienceFee:
                    return OnConfirmConvenienceFeeEvent(txnData, cardData);
                case TransactionStep.ConfirmTotal:
                    return OnConfirmTotalEvent(txnData, cardData);
                case TransactionStep.PreAuthAmountCollectionStart:
                    break;
                case TransactionStep.ProcessTransaction:
                    return OnSubmitTransactionEvent(txnData, cardData);
                case TransactionStep.InvalidPin:
                    return OnInvalidPinEvent(txnData, cardData, locale.InvalidPin);
                case TransactionStep.FinalInvalidPin:
                    // The final PIN attempt reuses the invalid-PIN handler, passing the
                    // last-attempt prompt and the extra flag set to true.
                    return OnInvalidPinEvent(txnData, cardData, locale.EnterPinLast, true);
                case TransactionStep.PrintMerchantReceipt:
                    // Pauses after the transaction status is shown before merchant receipt
                    // printing goes on.
                    DelayAfterShowingTxnStatus();
                    break;
                case TransactionStep.PrintCardholderReceipt:
                    break;
                case TransactionStep.PrintXReceipt:
                    break;
                case TransactionStep.PrintZReceipt:
                    break;
                case TransactionStep.EndTransaction:
                    break;
                case TransactionStep.DeviceCompleted:
                    // The device-completed step disconnects from the reader.
                    OnDisconnect();
                    break;
                case TransactionStep.EnteringKeyedAmount:
                    break;
                case TransactionStep.EnteringKeyedCardNumber:
                    break;
                case TransactionStep.EnteringKeyedCvv:
                    break;
                case TransactionStep.EnteringKeyedExpiryDate:
                    break;
            }

            return ResultType.Completed;
        }
        /// <summary>
        /// Marks the processing message as overridden under the shared context lock. The list of
        /// charges is refreshed only when amounts are not deferred and no card has been read yet,
        /// meaning cardData is null.
        /// </summary>
        private ResultType OnTipBeginEvent(TransactionData txnData, CardData cardData)
        {
            lock (TransactionContextLock)
                TransactionContext.ProcessingMessageOverriden = true;

            var skipChargesListUpdate = cardData != null;
            return !txnData.IsDeferredAmounts && !skipChargesListUpdate ? UpdateListOfCharges(txnData) : ResultType.Completed;
        }
        /// <summary>
        /// Follows the same rules as the tip handler, and also skips the charges update when a tip
        /// is requested before card entry, so the charges list is only refreshed at one of these
        /// two points.
        /// </summary>
        private ResultType OnCashbackBeginEvent(TransactionData txnData, CardData cardData)
        {
            lock (TransactionContextLock)
                TransactionContext.ProcessingMessageOverriden = true;

            var skipChargesListUpdate = cardData != null;
            return !txnData.IsDeferredAmounts && !skipChargesListUpdate && (!txnData.IsAskForTip || !Config.ProcessorConfig.TipBeforeCardEntry)
                ? UpdateListOfCharges(txnData)
                : ResultType.Completed;
        }
        /// <summary>
        /// Does nothing if a card has already been read. Otherwise it sets the transaction type and
        /// then the amounts, and stops at the first step that fails. With deferred amounts it stops
        /// after the amounts are set, without touching the charges list.
        /// </summary>
        private ResultType OnReadCardBeginEvent(TransactionData txnData, CardData cardData, bool skipChargesListUpdate = false)
        {
            if (cardData != null) return ResultType.Completed;
            var result = SetTransactionType(GetIngenicoTransType(txnData.DeviceTransactionType));
            if (result.IsNotCompleted) return result;

            // Sends the purchase part and the cashback part separately. For example, a total of
            // 50.00 with cashback of 10.00 calls SetAmount(40.00, 10.00), and a null cashback
            // counts as 0 in the subtraction.
            result = SetAmount(txnData.TotalAmount - (txnData.CashbackAmount ?? 0), txnData.CashbackAmount);
            if (result.IsNotCompleted) return result;
            if (txnData.IsDeferredAmounts) return ResultType.Completed;

            // The charges list on the card-read screen is skipped when asked to, or when a tip or
            // cashback prompt comes before card entry.
            if (skipChargesListUpdate
                || txnData.IsAskForTip && Config.ProcessorConfig.TipBeforeCardEntry
                || txnData.IsCashbackEnabled && Config.ProcessorConfig.CashbackBeforeCardEntry)
                return ResultType.Completed;

            return SetListOrChargesOnCardReadScreen(txnData);
        }
        /// <summary>
        /// Runs after a card read. For contactless blocked cards it adds a pause; for MSR reads
        /// with too many bad swipes it shows the fallback-not-allowed message and cancels. Every
        /// other entry mode or outcome returns Completed.
        /// </summary>
        private ResultType OnReadCardEndEvent(TransactionData txnData, CardData cardData)
        {
            var result = cardData.CardEntryData;
            switch (cardData.PosEntryMode)
            {
                case CardEntryMode.ContactlessEmv:
                    if (result != null && (result.CardReadResult == CardReadResultType.ApplicationBlocked ||
                                           result.CardReadResult == CardReadResultType.CardBlocked))
                        DelayAfterShowingTxnStatus();//We give a chance to the customer to read the blocked message.

                    break;
                case CardEntryMode.Msr:
                    // In the MSR branch the CardEntryData is read without a null check, so it must
                    // be present for swiped cards.
                    if (result.CardReadResult == CardReadResultType.TooManyBadSwipes)
                    {
                        var locale = txnData.SelectedLocale;
                        var status = ShowStatus(locale.FormSingleLine, locale.FallbackNotAllowed, locale);
                        if (status.IsNotCompleted) return status;
                        DelayAfterShowingTxnStatus();//We give a chance to the customer to read the fallback message.
                        // Cancels with the POS-side message, while the device screen showed the
                        // cardholder version just above.
                        return new ResultType(CommandStatusType.Cancelled, locale.PosFallbackNotAllowed);//the fallback inputs are also handled in this flow
                    }
                    break;
            }

            return ResultType.Completed;
        }
        /// <summary>
        /// Maps the transaction type to the device's own transaction type. Cashback is sent as a
        /// sale, and the void types map to their own device values. Any other type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static IngenicoTransactionType GetIngenicoTransType(TransType transType)
        {
            switch (transType)
            {
                case TransType.Sale:
                    return IngenicoTransactionType.Sale;
                case TransType.Refund:
                    return IngenicoTransactionType.Return;
                case TransType.Cashback:
                    return IngenicoTransactionType.Sale;
                case TransType.VoidSale:
                    return IngenicoTransactionType.Void;
                case TransType.VoidRefund:
                    return IngenicoTransactionType.VoidReturn;
                default:
                    throw new ArgumentOutOfRangeException(nameof(transType), transType,
                        $"The specified transaction type '{transType}' is not supported");
            }
        }
        /// <summary>
        /// Puts the device into a known state before a transaction, in this order: read the
        /// transaction and card status, soft reset, end a leftover transaction if one is found,
        /// then update the configuration. Any exception is caught and turned into an
        /// InternalFailure result that carries the exception message.
        /// </summary>
        private ResultType OnPrepareTransactionEvent(TransactionData txnData)
        {
            try
            {

                Log.WriteTrace("FenviLin.PrepareDeviceForTransaction: GetTxnAndCardStatus.");
                var resp = GetTxnAndCardStatus();
                ResultType result;
                result = resp.Result;
                if (result.IsNotCompleted) return resp.Result;

                Log.WriteTrace("FenviLin.PrepareDeviceForTransaction: SoftReset.");
                result = SoftReset(SoftResetType.StopActionDoNotDisplayOffline);
                if (result.IsNotCompleted) return result;
                Log.WriteTrace("FenviLin.PrepareDeviceForTransaction: SoftReset successful.");

                // A leftover transaction is only ended when a card is still inserted and the
                // device reports a known transaction step. The status is the one read before the
                // soft reset.
                if (resp.CardStatus == CardStatusType.Inserted && resp.TransactionStep != SybenoTransactionStep.Unknown)
                {
                    result = TerminatePreviousTransaction();
                    if (result.IsNotCompleted) return result;
                }

                return UpdateDeviceConfig(txnData);
            }
            catch (Exception e)
            {
                return new ResultType { Code = CommandStatusType.InternalFailure, Message = e.Message };
            }
        }
        /// <summary>
        /// Reads three device settings in one call, works out which ones differ from the
        /// transaction's needs, and writes only the changed ones in a single batch. When nothing
        /// differs, no write is sent and Completed is returned.
        /// </summary>
        private ResultType UpdateDeviceConfig(TransactionData txnData)
        {
            var configRead =
                ConfigurationRead(
                    new ConfigParameter[]
                    {
                        new ConfigParameter("0007", "0029"), new ConfigParameter("0011", "0001"),
                        new ConfigParameter("0011", "0002")
                    });
            if (configRead.Result.IsNotCompleted) return configRead.Result;

            var writeConfigParams = new List<ConfigParameter>();

            // The manual entry setting is "0" when manual entry is disabled, "1" when it is
            // enabled with a CVV prompt, and "2" when it is enabled without one.
            var desiredManualEntryMode = txnData.IsManualEnabled ? txnData.IsCvvPrompt ? "1" : "2" : "0";
            // The lookup compares Group and Index as numbers (7 and 29), matching the
            // "0007"/"0029" pair that was requested.
            var manualEntryModeParam = configRead.ConfigParams.FirstOrDefault(param => param.Group == 7 && param.Index == 29);
            var deviceManualEntryMode = manualEntryModeParam?.Value;
            // A missing parameter gives a null device value, which never equals the desired
            // string, so the value is written in that case too.
            if (deviceManualEntryMode != desiredManualEntryMode)
                writeConfigParams.Add(new ConfigParameter("0007", "0029", desiredManualEntryMode));

            AddDeviceTotalConfirmConfig(txnData, configRead.ConfigParams, writeConfigParams, 1);
            AddDeviceTotalConfirmConfig(txnData, configRead.ConfigParams, writeConfigParams, 2);

            // The refund flags are copied into txnData from the values just read; this step adds
            // nothing to the write list.
            SetRefundFlowType(txnData, configRead.ConfigParams);

            return writeConfigParams.Count != 0
                ? ConfigurationWrite(writeConfigParams.ToArray())
                : ResultType.Completed;
        }
        /// <summary>
        /// Checks the confirm-total flag held at character index 23 (the 24th character) of group
        /// 11 parameter index 1 or 2. If the value is missing, shorter than 24 characters, or
        /// already matches, nothing is added.
        /// </summary>
        private static void AddDeviceTotalConfirmConfig(TransactionData txnData, List<ConfigParameter> deviceConfigParams, List<ConfigParameter> writeConfigParams, int index)
        {
            var param = deviceConfigParams.FirstOrDefault(p => p.Group == 11 && p.Index == index);
            if (param == null) return;

            var deviceValue = param.Value;
            if (deviceValue == null || deviceValue.Length < 24) return;

            var desired = txnData.IsConfirmTotal;
            var actual = deviceValue[23] == '1';
            //check the 24th value to determine if the device is configured to show confirm totals
            if (actual == desired) return;

            // Rebuilds the string with only the 24th character replaced. For example, a
            // 30-character value with '0' there and confirm-total requested becomes its first 23
            // characters, then '1', then its last 6 characters unchanged.
            var changedTransportValue = deviceValue.Substring(0, 23) + (desired ? '1' : '0') + (deviceValue.Length > 24 ? deviceValue.Substring(24) : "");

            // The index is padded to four digits, so 1 becomes "0001" and the written key matches
            // the form used in the read request.
            writeConfigParams.Add(new ConfigParameter("0011", index.ToString("0000"), changedTransportValue));
        }
        /// <summary>
        /// Sets the debit refund flag from group 11 index 1 and the credit refund flag from group
        /// 11 index 2, both read with 54 as the last argument. Only the values "1" and "0" change a
        /// flag; null or any other value leaves the flag as it was.
        /// </summary>
        private static void SetRefundFlowType(TransactionData txnData, List<ConfigParameter> deviceConfigParams)
        {
            string value;

            value = GetConfigStringValue(deviceConfigParams, 11, 1, 54);
            if (value != null)
                switch (value)
                {
                    case "1": txnData.IsFullEmvRefundFlowOnDebit = true; break;
                    case "0": txnData.IsFullEmvRefundFlowOnDebit = false; break;
                }

            // This early return only ends the credit check, because the debit flag has already
            // been handled above.
            value = GetConfigStringValue(deviceConfigParams, 11, 2, 54);
            if (value == null) return;
            switch (value)
            {
                case "1": txnData.IsFullEmvRefundFlowOnCredit = true; break;
                case "0": txnData.IsFullEmvRefundFlowOnCredit = false; break;
            }
        }
    }
}
