/*
 * Holds what one card read produced (swipe, chip or contactless data, keyed data, encrypted data,
 * brand, locale and the server's AUC) and derives the PAN, entry mode and flags from whichever
 * source is present. Card entry data takes precedence over keyed data in every derived property.
 * ToString turns the whole record into a masked, multi-line dump.
 */
using System.Globalization;
using System.Linq;
using PrilaRo.DeviceFramework.CommonTypes;

namespace PrilaRo.FenviLin
{
    internal class AcceptCardData
    {
        #region Properties

        // Mag stripe data plus entry info.
        public CardEntryResult CardEntryData { get; set; }

        // PAN data plus entry info.
        public KeyedData KeyedEntryResponse { get; set; }

        // Encrypted data.
        public EncryptedData EncryptedCardData { get; set; }

        // Fallback entry status.
        public FallbackType Fallback { get; set; }

        // Brand of the card (Visa, MC, etc.).
        public Brand CardBrand { get; set; }

        // Current device locale.
        public Locale SelectedLocale { get; set; }

        // Detected card type.
        public CardType DetectedCardType { get; set; }

        // Prompt for cashback?
        public bool PromptForCashback { get; set; }

        // Service code from card (if MSR or chip)
        public ServiceCodeData? ServiceCode { get; set; }

        // Country code from the chip if chip card.
        public string CountryCode { get; set; }

        // AUC from the server, might be null.
        public AucData? Auc { get; set; }

        /// <summary>
        /// Reads from CardEntryData when set, otherwise from KeyedEntryResponse, and is null when
        /// neither exists.
        /// </summary>
        public string PAN
        {
            get
            {
                if (CardEntryData == null)
                    return KeyedEntryResponse == null ? null : KeyedEntryResponse.PAN;
                return CardEntryData.PAN;
            }
        }

        /// <summary>
        /// Keyed data carries no entry mode, so the fixed code "01" stands in whenever only keyed
        /// data exists; null means no card data at all.
        /// </summary>
        public string PosEntryMode
        {
            get
            {
                if (CardEntryData == null)
                    return KeyedEntryResponse == null ? null : "01";
                return CardEntryData.PosEntryMode;
            }
        }

        public string SelectedAid
        {
            get { return CardEntryData == null ? null : CardEntryData.SelectedAid; }
        }

        public bool IsContactlessEntry
        {
            get
            {
                string entryMode = PosEntryMode;
                // Only these two codes count as contactless, so a keyed entry ("01") or a null
                // mode gives false.
                return entryMode != null && (entryMode == "07" || entryMode == "91");
            }
        }

        public bool IsQuickChip
        {
            // Keyed-only or empty reads are never quick chip.
            get { return CardEntryData != null && CardEntryData.IsQuickChip; }
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            // Keeps the last four characters and pads the rest with '*' to the full length, so a
            // 16-digit PAN becomes 12 stars plus its last four digits. PANs of four characters or
            // fewer are shown unmasked.
            string shortPan = PAN == null || PAN.Length <= 4 ? PAN : PAN.Substring(PAN.Length - 4).PadLeft(PAN.Length, '*');

            // Each missing source prints "N/A". Encrypted data appears only as "Present" and its
            // scheme, never its contents. The AUC cashback flags are formatted with the invariant
            // culture.
            return string.Format("PAN                    : {0}\n" +
"PosEntryMode           : {1}\n" +
"DetectedCardType       : {2}\n" +
"SelectedAid            : {3}\n" +
"CardBrand              : {4}\n" +
"CountryCode            : {5}\n" +
"Fallback               : {6}\n" +
"IsContactlessEntry     : {7}\n" +
"IsQuickChip            : {8}\n" +
"CardReadResult         : {9}\n" +
"KeyedEntryResponse     : {10}\n" +
"EncryptedCardData      : {11}\n" +
"Encryption             : {12}\n" +
"SelectedLocale         : {13}\n" +
"PromptForCashback      : {14}\n" +
"AUC                    : {15}\n" +
"AUC.DomesticCashback   : {16}\n" +
"AUC.InterntlCashback   : {17}\n",
shortPan,
PosEntryMode,
DetectedCardType,
SelectedAid,
CardBrand,
CountryCode ?? "",
Fallback,
IsContactlessEntry,
IsQuickChip,
CardEntryData == null ? "N/A" : CardEntryData.CardReadResult.ToString(),
KeyedEntryResponse == null ? "N/A" : KeyedEntryResponse.Result.ToString(),
EncryptedCardData == null ? "N/A" : "Present",
EncryptedCardData == null ? "N/A" : EncryptedCardData.Encryption.ToString(),
SelectedLocale.LocaleId,
PromptForCashback,
Auc == null ? "N/A" : Auc.Value.ToString(),
Auc == null ? "N/A" : Auc.Value.DomesticCashbackAllowed.ToString(CultureInfo.InvariantCulture),
Auc == null ? "N/A" : Auc.Value.InternationalCashbackAllowed.ToString(CultureInfo.InvariantCulture)
);
        }

        #endregion
    }
}
