/*
 * Keeps one process-wide table of named text sets, keyed by id with case ignored. Define fills the
 * table; Get, Exists and Default read it, each under a lock on the table itself. Get looks up a
 * trimmed id and otherwise hands off to Default. Default tries the DefaultLocale id, then any
 * stored entry, then builds a fresh empty locale with id "en". Lookups return the stored objects
 * themselves, so a text set on a returned locale is seen by every later caller that gets the same
 * id. Nothing is ever removed from the table; Define can only add or replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The texts shown on the device and reported to the POS, in one language. The HAL defines the
    /// locales (Define); a card's language preference picks one (Get), else the default
    /// (DefaultLocale, set from the INI file's DefaultLanguage).
    /// </summary>
    public class Locale
    {
        /// <summary>
        /// Every static member locks this dictionary before touching it. OrdinalIgnoreCase makes
        /// "EN" and "en" one key, so defining both keeps only the one defined later.
        /// </summary>
        private static readonly Dictionary<string, Locale> Locales = new Dictionary<string, Locale>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The id of the locale that Default returns.
        /// </summary>
        public static string DefaultLocale { get; set; } = "en";

        /// <summary>
        /// This is the key under which Define stores the locale, and Define skips a locale whose
        /// LocaleId is null. Changing it after Define does not move the entry to a new key.
        /// </summary>
        public string LocaleId { get; set; }

        /// <summary>
        /// Adds the locales, replacing any defined before under the same id.
        /// </summary>
        public static void Define(IEnumerable<Locale> locales)
        {
            // The whole list is added under one lock, so readers never see it half added. Each
            // locale replaces the entry under its id, so in a list with two locales of the same id
            // (case ignored) the last one wins. Null entries and entries with a null id are passed
            // over, but a null list throws from Where.
            lock (Locales)
                foreach (var locale in locales.Where(l => l != null && l.LocaleId != null))
                    Locales[locale.LocaleId] = locale;
        }

        /// <summary>
        /// Unlike Get, Exists does not trim the id: Exists(" fr ") is false even when Get(" fr ")
        /// finds the locale defined as "fr".
        /// </summary>
        public static bool Exists(string localeId)
        {
            // The null check comes first because ContainsKey throws on a null key; a null id gives
            // false instead.
            lock (Locales)
                return localeId != null && Locales.ContainsKey(localeId);
        }

        /// <summary>
        /// The locale of this id; the default one when it is not defined.
        /// </summary>
        public static Locale Get(string localeId)
        {
            lock (Locales)
            {
                Locale locale;
                // The id is trimmed before the lookup, so " FR " finds a locale defined as "fr". A
                // null id, or one that is not defined, falls through to Default.
                if (localeId != null && Locales.TryGetValue(localeId.Trim(), out locale))
                    return locale;
            }
            // Default is called after this method's lock is released; Default takes the same lock
            // itself.
            return Default();
        }

        /// <summary>
        /// The DefaultLocale one, else the first defined, else an empty "en" locale.
        /// </summary>
        public static Locale Default()
        {
            lock (Locales)
            {
                Locale locale;
                // DefaultLocale is used as stored, without trimming. If it is null or names no
                // defined locale, the next line's fallback is used.
                if (DefaultLocale != null && Locales.TryGetValue(DefaultLocale, out locale))
                    return locale;
                // When locales are defined but none under DefaultLocale, the result is whichever
                // entry the dictionary enumerates first, and Dictionary does not promise that
                // order matches the order of definition. When none are defined, a new empty locale
                // is built on every call and never stored. Every text on it is null, and changes
                // made to it are lost.
                return Locales.Values.FirstOrDefault() ?? new Locale { LocaleId = "en" };
            }
        }

        /// <summary>
        /// Each text below is a plain settable string with no default. A locale that leaves one
        /// unset, and the empty fallback from Default, return null for it.
        /// </summary>
        public string AcceptSurcharge { get; set; }
        public string AcceptTotal { get; set; }
        public string AdditionalTipAskPrompt { get; set; }
        public string AdditionalTipName { get; set; }
        public string AllCardTypesDisabled { get; set; }
        public string ApprovedAmount { get; set; }
        public string ApprovedMessage { get; set; }
        public string ApprovedPartiallyMessage { get; set; }
        public string BadCard { get; set; }
        public string BadCardRead { get; set; }
        public string ButtonCredit { get; set; }
        public string ButtonDebit { get; set; }
        public string ButtonEbtCash { get; set; }
        public string ButtonEbtFood { get; set; }
        public string ButtonGift { get; set; }
        public string ButtonLoyalty { get; set; }
        public string ButtonOtherAmount { get; set; }
        public string CandidatesListEmpty { get; set; }
        public string CardBlocked { get; set; }
        public string CardExpired { get; set; }
        public string CardNotSupported { get; set; }
        public string CardRemoved { get; set; }
        public string CardTypeSelectPrompt { get; set; }
        public string CashbackAskPrompt { get; set; }
        public string CashbackEntryFormat { get; set; }
        public string CashbackEntryPrompt { get; set; }
        public string CashbackName { get; set; }
        public string CashbackNotSupported { get; set; }
        public string CashbackSelectPrompt { get; set; }
        public string ChipCardSwiped { get; set; }
        public string ChipDecline { get; set; }
        public string ChipError { get; set; }
        public string ConfirmAuth { get; set; }
        public string ConfirmCardPresent { get; set; }
        public string ConfirmCharge { get; set; }
        public string ConfirmRefund { get; set; }
        public string ConfirmSale { get; set; }
        public string ConfirmSurchargePrompt { get; set; }
        public string ConfirmTotalPrompt { get; set; }
        public string ConfirmVoid { get; set; }
        public string ConnectionErrorDecline { get; set; }
        public string ConnectionTimeoutError { get; set; }
        public string ConvFeeName { get; set; }
        public string ConvFeeRejected { get; set; }
        public string CtlsTxnLimitExceeded { get; set; }
        public string DeclinedAppBlocked { get; set; }
        public string DeclinedMessage { get; set; }
        public string EmvTapNotSupported { get; set; }
        public string EnterAddressPrompt { get; set; }
        public string EnterPin { get; set; }
        public string EnterPinCanBypass { get; set; }
        public string EnterPinLast { get; set; }
        public string EnterPinLastCanBypass { get; set; }
        public string EnterPinProcessing { get; set; }
        public string EnterZipPrompt { get; set; }
        public string FallbackNotAllowed { get; set; }
        public string FormAddressEntry { get; set; }
        public string FormAmountEntry { get; set; }
        public string FormCancelYesNoAsk { get; set; }
        public string FormCardEntry { get; set; }
        public string FormCardType { get; set; }
        public string FormCashback { get; set; }
        public string FormCashbackOther { get; set; }
        public string FormConfirmAmount { get; set; }
        public string FormConfirmTotalAmount { get; set; }
        public string FormFourLines { get; set; }
        public string FormSelectButtons { get; set; }
        public string FormSeveralLines { get; set; }
        public string FormSignature { get; set; }
        public string FormSingleLine { get; set; }
        public string FormStartup { get; set; }
        public string FormTipEntry { get; set; }
        public string FormTipEntryOther { get; set; }
        public string FormWelcome { get; set; }
        public string FormZipEntry { get; set; }
        public string GoodCardRead { get; set; }
        public string InsertPrompt { get; set; }
        public string InsertSwipePrompt { get; set; }
        public string InsertSwipeTapPrompt { get; set; }
        public string InsertTapPrompt { get; set; }
        public string InsertionNotSupported { get; set; }
        public string InvalidPin { get; set; }
        public string InvalidPinDecline { get; set; }
        public string KeyedFormsPromptForCvv { get; set; }
        public string KeyedFormsPromptForExpDate { get; set; }
        public string KeyedFormsPromptForPan { get; set; }
        public string LoadCardEntry { get; set; }
        public string NoTip { get; set; }
        public string OtherName { get; set; }
        public string OtherTipAmount { get; set; }
        public string PinEntryTimeout { get; set; }
        public string PinTryLimitExceeded { get; set; }
        public string PosAddressEntry { get; set; }
        public string PosApplicationBlocked { get; set; }
        public string PosApproved { get; set; }
        public string PosApprovedPartially { get; set; }
        public string PosBadCard { get; set; }
        public string PosBadCardRead { get; set; }
        public string PosCandidatesListEmpty { get; set; }
        public string PosCardBlocked { get; set; }
        public string PosCardEntryError { get; set; }
        public string PosCardExpired { get; set; }
        public string PosCardNotSupported { get; set; }
        public string PosCardRemoved { get; set; }
        public string PosCardTypeEntry { get; set; }
        public string PosCashbackEntry { get; set; }
        public string PosCashbackNotSupported { get; set; }
        public string PosCashbackOnHealthCard { get; set; }
        public string PosChipError { get; set; }
        public string PosCompletingTransaction { get; set; }
        public string PosConfirmCardPresent { get; set; }
        public string PosConfirmConvenienceFee { get; set; }
        public string PosConfirmSurcharge { get; set; }
        public string PosConfirmTotal { get; set; }
        public string PosContactlessError { get; set; }
        public string PosConvFeeRejected { get; set; }
        public string PosConvenienceFeeOnContactless { get; set; }
        public string PosCtlsTxnLimitExceeded { get; set; }
        public string PosDeclined { get; set; }
        public string PosDeclinedAppBlocked { get; set; }
        public string PosDeclinedBadPin { get; set; }
        public string PosDeclinedByChip { get; set; }
        public string PosDeclinedByChipReversalFailed { get; set; }
        public string PosDeclinedByTerminal { get; set; }
        public string PosDeclinedConnectionError { get; set; }
        public string PosDeclinedConnectionErrorReversalFailed { get; set; }
        public string PosDeclinedInvalidPin { get; set; }
        public string PosDeclinedPinTryLimit { get; set; }
        public string PosDeclinedReferral { get; set; }
        public string PosDeviceConnectionLost { get; set; }
        public string PosEncryptionError { get; set; }
        public string PosFallbackNotAllowed { get; set; }
        public string PosInitiateTransaction { get; set; }
        public string PosInvalidCardData { get; set; }
        public string PosKeyedCardEntry { get; set; }
        public string PosPdolRequired { get; set; }
        public string PosPinBypassed { get; set; }
        public string PosPinEntry { get; set; }
        public string PosPinEntryTimeout { get; set; }
        public string PosPinError { get; set; }
        public string PosPinInvalid { get; set; }
        public string PosPinOffline { get; set; }
        public string PosPinOnline { get; set; }
        public string PosPinReentry { get; set; }
        public string PosPinReentryLastTry { get; set; }
        public string PosProcessing { get; set; }
        public string PosReaderError { get; set; }
        public string PosRemoveCard { get; set; }
        public string PosSignatureEntry { get; set; }
        public string PosStartingTransaction { get; set; }
        public string PosSurchargeOnContactless { get; set; }
        public string PosSurchargeOnHealthCard { get; set; }
        public string PosSurchargeRejected { get; set; }
        public string PosSwipeFallbackMsr { get; set; }
        public string PosSwipeFallbackTech { get; set; }
        public string PosTapNotSupported { get; set; }
        public string PosTimeoutError { get; set; }
        public string PosTipEntry { get; set; }
        public string PosTipOnHealthCard { get; set; }
        public string PosTooManyBadSwipes { get; set; }
        public string PosTotalRejected { get; set; }
        public string PosTransactionCancelled { get; set; }
        public string PosTransactionCancelledByAttendant { get; set; }
        public string PosTransactionCancelledByCustomer { get; set; }
        public string PosTransactionCancelledOrTimeout { get; set; }
        public string PosTransactionError { get; set; }
        public string PosTryAnotherInterface { get; set; }
        public string PosWaitCashier { get; set; }
        public string PosWaitingCardEntry { get; set; }
        public string PosZipEntry { get; set; }
        public string ProcessingTransaction { get; set; }
        public string PromptPrintCopy { get; set; }
        public string ReaderError { get; set; }
        public string RemoveCard { get; set; }
        public string ReversalApproved { get; set; }
        public string ReversalDeclined { get; set; }
        public string SignatureError { get; set; }
        public string SignaturePrompt { get; set; }
        public string SignatureRequired { get; set; }
        public string SignatureTimeout { get; set; }
        public string SurchargeName { get; set; }
        public string SurchargeNotSupported { get; set; }
        public string SurchargeRejected { get; set; }
        public string SwipeNotSupported { get; set; }
        public string SwipePrompt { get; set; }
        public string SwipeTapPrompt { get; set; }
        public string TapNotAccepted { get; set; }
        public string TapNotSupported { get; set; }
        public string TapPrompt { get; set; }
        public string TimeoutError { get; set; }
        public string TipAskPrompt { get; set; }
        public string TipEntryFormat { get; set; }
        public string TipEntryPrompt { get; set; }
        public string TipName { get; set; }
        public string TipSelectPrompt { get; set; }
        public string TooManyBadSwipes { get; set; }
        public string TotalRejected { get; set; }
        /// <summary>
        /// CommandQueue.CancelEnd uses this text as the reason when it finalizes a command still in
        /// process as Cancelled. It takes the text from Locale.Default when it is given no locale.
        /// A null here is passed on as that reason.
        /// </summary>
        public string TransactionCancelled { get; set; }
        public string TransactionCancelledByAttendant { get; set; }
        public string TransactionError { get; set; }
        public string TryAnotherInterface { get; set; }
        public string VoiceReferralDecline { get; set; }
        public string WaitCashier { get; set; }
        public string Welcome { get; set; }
        public string ZipEntryFormat { get; set; }
    }
}
