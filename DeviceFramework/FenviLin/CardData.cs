/*
 * Holds the outcome of one card read: chip, swipe or contactless entry data, keyed entry data, and
 * the encryption, brand, locale, cashback and offline chip decision details. Pan, SelectedAid,
 * IsQuickChip and PosEntryMode are derived on each read from CardEntryData first, with
 * KeyedEntryResponse as the fallback. ToString builds a multi-line summary with the PAN masked.
 */
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace FenviLin {
	public class CardData {
		public ResultType Result { get; set; }

		public string DeviceMessage { get; set; }

		/// <summary>
		/// If both entry sources are set, CardEntryData wins; the result is null when neither is
		/// set.
		/// </summary>
		public string Pan {
			get {
				if (this.CardEntryData != null) return this.CardEntryData.PAN;
				return (this.KeyedEntryResponse != null) ? this.KeyedEntryResponse.PAN : null;
			}
		}

		public string SelectedAid {
			get { return this.CardEntryData != null ? this.CardEntryData.SelectedAid : null; }
		}

		public bool IsQuickChip {
			get { return this.CardEntryData != null && this.CardEntryData.IsQuickChip; }
		}

		public CardEntryResult CardEntryData { get; set; }
		//is null, if the card was not entered using keyboard
		public KeyedData KeyedEntryResponse { get; set; }
		public EncryptedData EncryptedCardData { get; set; }
		public FallbackType Fallback { get; set; }
		public Brand CardBrand { get; set; }
		public Locale SelectedLocale { get; set; }
		public CardType DetectedCardType { get; set; }
		/// <summary>
		/// Keyed is reported only when there is no CardEntryData.
		/// </summary>
		public CardEntryMode PosEntryMode {
			get {
				if (this.CardEntryData != null) return this.CardEntryData.PosEntryMode;
				// With neither source set, this returns the enum's default value, not Keyed.
				return (this.KeyedEntryResponse != null) ? CardEntryMode.Keyed : default(CardEntryMode);
			}
		}
		public bool PromptForCashback { get; set; }
		public ServiceCodeData ServiceCode { get; set; }
		public string CountryCode { get; set; }
		/// <summary>
		/// Nullable, so ToString shows "N/A" for all three AUC lines when it is unset.
		/// </summary>
		public AucData? Auc { get; set; }
		public bool IsOfflineChipDecline { get; set; }
		public bool IsOfflineChipApproval { get; set; }

		/// <summary>
		/// Absent parts print "N/A", and a null CountryCode prints an empty string.
		/// </summary>
		public override string ToString() {
			// Keeps the last four characters and pads '*' on the left back to the full length, so
			// "123456789012" becomes "********9012"; a null PAN or one of four or fewer characters
			// is shown as it is.
			string maskedPan = (this.Pan == null || this.Pan.Length <= 4) ? this.Pan : this.Pan.Substring(this.Pan.Length - 4).PadLeft(this.Pan.Length, '*');

			return string.Format(
				"PAN                    : {0}\n" +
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
				maskedPan,
				this.PosEntryMode,
				this.DetectedCardType,
				this.SelectedAid,
				this.CardBrand,
				this.CountryCode ?? "",
				this.Fallback,
				this.PosEntryMode.IsContactless(),
				this.IsQuickChip,
				(this.CardEntryData != null) ? this.CardEntryData.CardReadResult.ToString() : "N/A",
				(this.KeyedEntryResponse != null) ? this.KeyedEntryResponse.Result.ToString() : "N/A",
				(this.EncryptedCardData != null) ? "Present" : "N/A",
				(this.EncryptedCardData != null) ? this.EncryptedCardData.Encryption.ToString() : "N/A",
				(this.SelectedLocale != null) ? this.SelectedLocale.LocaleId : "N/A",
				this.PromptForCashback,
				this.Auc.HasValue ? this.Auc.Value.ToString() : "N/A",
				this.Auc.HasValue ? this.Auc.Value.DomesticCashbackAllowed.ToString() : "N/A",
				this.Auc.HasValue ? this.Auc.Value.InternationalCashbackAllowed.ToString() : "N/A"
			);
		}
	}
}
