/*
 * Carries the settings and amounts for one payment transaction and derives totals, fee and
 * surcharge checks, prompts and the device transaction type from them. Feature flags and the
 * request amount have protected setters, so only this class or a derived type can set them. Tips,
 * surcharges, convenience fees and cashback have public setters and can change as the transaction
 * proceeds. The derived properties and the extension methods only read this state. Both
 * `DeviceTransactionType` and `CtlsTransactionType` are built on the `GetTransactionType`
 * extension method.
 */
using DeviceFramework;
using DeviceFramework.CommonTypes;

namespace FenviLin
{
    public class TransactionData
    {
        /// <summary>
        /// Starts as `Locale.Default()`, so `SelectedLocale` has a value before any caller assigns
        /// one.
        /// </summary>
        private Locale _selectedLocale = Locale.Default();
        public Locale SelectedLocale
        {
            get { return _selectedLocale; }
            set { _selectedLocale = value; }
        }

        public bool IsCashbackEnabled { get; protected set; }

        public bool IsConfirmTotal { get; protected set; }
        public bool IsAskForTip { get; protected set; }

        public bool IsSurchargeEnabled { get; protected set; }

        public bool IsConvFeeEnabled { get; protected set; }

        public bool IsCreditEnabled { get; protected set; }
        public bool IsDebitEnabled { get; protected set; }
        public bool IsGiftCardEnabled { get; protected set; }
        public bool IsLoyaltyCardEnabled { get; protected set; }

        public bool IsEncryptionRequired { get; protected set; }

        public bool IsSignatureEnabled { get; protected set; }
        public bool IsManualEnabled { get; protected set; }

        public bool IsEmvEnabled { get; protected set; }
        public bool IsMsrEnabled { get; protected set; }
        public bool IsContactlessEnabled { get; protected set; }
        public bool IsQuickChipEnabled { get; protected set; }

        public bool IsEbtFoodStampsEnabled { get; protected set; }
        public bool IsEbtCashBenefitsEnabled { get; protected set; }
        public bool IsEbtCashDisbursementEnabled { get; protected set; }

        public bool IsDeferredAmounts { get; protected set; }

        public bool IsVoidNeedCardEntry { get; protected set; }

        /// <summary>
        /// Compared by `GetAmountName` and `GetTransactionType` against exact, case-sensitive
        /// lowercase strings such as "sale" or "void".
        /// </summary>
        public string TransactionType { get; protected set; }

        public ContactlessType ContactlessMode { get; protected set; }

        public ReceiptType Receipt { get; protected set; }

        public bool IsCvvPrompt { get; protected set; }

        public bool IsZipPrompt { get; protected set; }

        public bool IsAddressPrompt { get; protected set; }

        public decimal RequestAmount { get; protected set; }
        public decimal? NoSignatureThreshold { get; protected set; }

        public decimal? CustomerTipAmount { get; set; }
        public decimal? RequestTipAmount { get; set; }

        public decimal? CashbackAmount { get; set; }

        public decimal? RequestSurchargeAmount { get; set; }
        public decimal? ServerSurchargeAmount { get; set; }

        public decimal? RequestConvFeeAmount { get; set; }
        public decimal? ServerConvFeeAmount { get; set; }

        public string ChargeMessage { get; set; }

        public string ChargeName { get; set; }

        public string Zip { get; set; }

        public string Address { get; set; }

        public bool IsFullEmvRefundFlowOnDebit { get; set; }

        public bool IsFullEmvRefundFlowOnCredit { get; set; }

        /// <summary>
        /// The base is the IIAS amount when a health card reports a value, and `RequestAmount`
        /// otherwise. The customer tip, server surcharge, server convenience fee and cashback are
        /// then added to that base. Example: request 10, customer tip 2 and server surcharge 0.30
        /// give 12.30. If a health card reports an IIAS amount of 8, the same extras give 10.30.
        /// </summary>
        public decimal TotalAmount
        {
            get
            {
                decimal amount = IiasAmounts != null && IiasAmounts.IsHealthCard && IiasAmounts.Amount.HasValue
                    ? IiasAmounts.Amount.Value
                    : RequestAmount;

                if (CustomerTipAmount.HasValue)
                    amount += CustomerTipAmount.Value;

                if (ServerSurchargeAmount.HasValue)
                    amount += ServerSurchargeAmount.Value;
				
                if (ServerConvFeeAmount.HasValue)
                    amount += ServerConvFeeAmount.Value;

                if (CashbackAmount.HasValue)
                    amount += CashbackAmount.Value;

                return amount;
            }
        }
		
        /// <summary>
        /// Uses the same base as `TotalAmount`, but subtracts the request-side tip, surcharge and
        /// fee. This treats them as already included in the requested amount. Example: request 12,
        /// request tip 2 and request surcharge 0.50 give 9.50. Customer and server amounts have no
        /// effect here.
        /// </summary>
        public decimal SaleAmount
        {
            get
            {
                decimal amount = IiasAmounts != null && IiasAmounts.IsHealthCard && IiasAmounts.Amount.HasValue
                    ? IiasAmounts.Amount.Value
                    : RequestAmount;
				
                if (RequestTipAmount.HasValue)
                    amount -= RequestTipAmount.Value;
				
				if (RequestSurchargeAmount.HasValue)
                    amount -= RequestSurchargeAmount.Value;
                
                if (RequestConvFeeAmount.HasValue)
                    amount -= RequestConvFeeAmount.Value;

                return amount;
            }
        }
        public IiasAmountsData IiasAmounts { get; set; }

        /// <summary>
        /// A null part counts as zero, so the result is always a number even when no tip was set.
        /// </summary>
        public decimal TotalTip
        {
            get { return (RequestTipAmount??0) + (CustomerTipAmount??0); }
        }

        /// <summary>
        /// A value that is present but equal to 0 does not count as a surcharge, so setting 0 gives
        /// the same result as leaving the amount null.
        /// </summary>
        public bool HasSurcharge
        {
            get
            {
                return (RequestSurchargeAmount.HasValue && RequestSurchargeAmount.Value != 0) ||
                       (ServerSurchargeAmount.HasValue && ServerSurchargeAmount.Value != 0);
            }
        }
		
        public bool HasRequestSurcharge
        {
            get
            {
                return RequestSurchargeAmount.HasValue && RequestSurchargeAmount.Value != 0;
            }
        }
		
		public bool HasServerSurcharge
        {
            get
            {
                return ServerSurchargeAmount.HasValue && ServerSurchargeAmount.Value != 0;
            }
        }

        /// <summary>
        /// Unlike `HasSurcharge`, this simply adds both parts with null as zero. Example: request
        /// 0.50 and server null give 0.50.
        /// </summary>
        public decimal TotalSurcharge
        {
            get { return (RequestSurchargeAmount??0) + (ServerSurchargeAmount??0); }
        }

        /// <summary>
        /// This uses the same present-and-nonzero rule as `HasSurcharge`, applied to the request
        /// and server convenience fees.
        /// </summary>
        public bool HasConvFee
        {
            get
            {
                return (RequestConvFeeAmount.HasValue && RequestConvFeeAmount.Value != 0) ||
                       (ServerConvFeeAmount.HasValue && ServerConvFeeAmount.Value != 0);
            }
        }
		
        public bool HasRequestConvFee
        {
            get
            {
                return RequestConvFeeAmount.HasValue && RequestConvFeeAmount.Value != 0;
            }
        }
		
		public bool HasServerConvFee
        {
            get
            {
                return ServerConvFeeAmount.HasValue && ServerConvFeeAmount.Value != 0;
            }
        }
		
        public decimal TotalConvFee
        {
            get { return (RequestConvFeeAmount??0) + (ServerConvFeeAmount??0); }
        }

        /// <summary>
        /// True when exactly one of gift or loyalty is enabled and neither credit nor debit is
        /// enabled. When both gift and loyalty are enabled, the result is false.
        /// </summary>
        public bool IsOnlyGiftOrLoyaltyEnabled
        {
            get
            {
                return ((IsGiftCardEnabled && !IsLoyaltyCardEnabled) || (!IsGiftCardEnabled && IsLoyaltyCardEnabled)) &&
                    !IsCreditEnabled && !IsDebitEnabled;
            }
        }

        public MerchantDecisionType MerchantDecision { get; protected set; }

        public TransType DeviceTransactionType
        {
            get { return this.GetTransactionType(); }
        }

        /// <summary>
        /// Returns `Disabled` when contactless is off or amounts are deferred. Otherwise it returns
        /// the same type as `DeviceTransactionType`.
        /// </summary>
        public TransType CtlsTransactionType
        {
            get { return !(IsContactlessEnabled && !IsDeferredAmounts) ? TransType.Disabled : this.GetTransactionType(); }
        }

        //****************** Interactive Features
        // function to receive status messages from the running operation
        public CallbackAsTask<string> StatusUpdate { get; set; }
    }

    // ReSharper disable once InconsistentNaming
    public static class TransactionDataExtensions
    {
        /// <summary>
        /// Disables MSR when a chip card has been swiped, then picks a prompt from the EMV, MSR and
        /// contactless flags. The order of the checks matters. Example: EMV, MSR and contactless
        /// are all on, and a chip card was swiped. MSR becomes false, so the second check returns
        /// `InsertTapPrompt`.
        /// </summary>
        public static string GetEntryPrompt(this TransactionData txnData, bool isChipCardSwiped, Locale locale)
        {
            bool msrEnabled = !isChipCardSwiped && txnData.IsMsrEnabled;
            bool emvEnabled = txnData.IsEmvEnabled;
            bool ctlsEnabled = txnData.IsContactlessEnabled;

            if ((emvEnabled && msrEnabled) && !ctlsEnabled)
                return locale.InsertSwipePrompt;

            if (emvEnabled && !msrEnabled && ctlsEnabled)
                return locale.InsertTapPrompt;

            if (emvEnabled && !msrEnabled)
                return locale.InsertPrompt;

            if (!emvEnabled && msrEnabled && ctlsEnabled)
                return locale.SwipeTapPrompt;

            if (!emvEnabled && msrEnabled)
                return locale.SwipePrompt;

            if (!emvEnabled && ctlsEnabled)
                return locale.TapPrompt;

            // Reached when all three entry methods are enabled and also when none is enabled; both
            // cases get the insert-swipe-tap prompt.
            return locale.InsertSwipeTapPrompt;

        }

        /// <summary>
        /// Maps the transaction type string to a localized label. "sale" shares a label with
        /// "offline", and "auth" shares one with "offlineauth".
        /// </summary>
        public static string GetAmountName(this TransactionData txnData, Locale locale)
        {
            switch (txnData.TransactionType)
            {
                case "sale":
                case "offline":
                    return locale.ConfirmSale;
                case "auth":
                case "offlineauth":
                    return locale.ConfirmAuth;
                case "credit":
                    return locale.ConfirmRefund;
                case "void":
                    return locale.ConfirmVoid;
                case "load":
                    return locale.LoadCardEntry;
            }

            // Unknown types, and a null type, get this fixed English word instead of text from the
            // locale.
            return "amount";
        }

        /// <summary>
        /// "credit" maps to `Refund`, and "reversal" or "void" maps to `VoidSale`. Every other
        /// value, including null, becomes `Cashback` when a nonzero cashback amount is set, and
        /// `Sale` otherwise. Example: a "sale" with cashback 20 returns `Cashback`.
        /// </summary>
        public static TransType GetTransactionType(this TransactionData txnData)
        {
            switch (txnData.TransactionType)
            {
                case "credit":
                    return TransType.Refund;
                case "reversal":
                case "void":
                    return TransType.VoidSale;
                default:
                    return txnData.CashbackAmount.HasValue && txnData.CashbackAmount.Value != 0
                               ? TransType.Cashback
                               : TransType.Sale;
            }
        }
    }
}
