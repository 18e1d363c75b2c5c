/*
 * Turns the result of a card read into the fields the rest of the transaction relies on: card
 * brand, detected card type, service code, issuer country code, application usage control,
 * customer locale and whether to prompt for cashback. Each entry method has its own method, which
 * combines values read from the card entry data with processor and transaction configuration.
 * Three of them, for swiped, contactless MSD and keyed cards, fall back to asking the device via
 * DeviceApi.GetCardType after pushing a status message when flags leave the type open. Failures
 * surface as ErrorException carrying a localized cancelled or error text. The same partial class
 * also builds and tears down the instance's wait handles and configuration, and Config has to
 * exist around every Log call because Log reads through it.
 */
namespace FenviLin
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using DeviceFramework;
    using DeviceFramework.CommonTypes;
    using DeviceFramework.Data;
    using NorlaZa;

    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Readonly objects give each lock a fixed identity for the lifetime of the instance.
        /// </summary>
        private readonly object _connectionLockObject = new object();
        private readonly object _formSessionLock = new object();
        private readonly object _deviceProcessTransactionLock = new object();

        /// <summary>
        /// Reads through Config on every access, so any log call made while Config is null fails;
        /// the constructor and Dispose order their steps around this.
        /// </summary>
        private Logger Log
        {
            get { return Config.Log; }
        }

        private IDeviceComm Comm { get; set; }

        public IDeviceApi DeviceApi { get; private set; }

        public Configuration Config { get; private set; }

        private TaldeTo.Transact Processing { get; set; }

        private TaldeTo.Reports Reporting { get; set; }

        /// <summary>
        /// Created signaled in the constructor, so waiting on it returns at once until something
        /// resets it.
        /// </summary>
        private ManualResetEvent NoTransactionInProgress { get; set; }

        private DeferredAmountsData DeferredAmounts { get; set; }

        /// <summary>
        /// Both semaphores start with one free slot and a maximum of one, so each admits a single
        /// holder at a time, and releasing one that already has its slot free throws
        /// SemaphoreFullException.
        /// </summary>
        private Semaphore DeviceTransactionCancelEnabled { get; set; }

        private Semaphore TransactionCancellationEnabled { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HalBase"/> class.
        /// </summary>
        protected HalBase()
        {
            DefineLocale();
            // Config is created before the first log write because Log reads Config.Log.
            Config = new Configuration(this);
            NoTransactionInProgress = new ManualResetEvent(true);
            DeferredAmounts = new DeferredAmountsData();
            DeviceTransactionCancelEnabled = new Semaphore(1, 1);
            TransactionCancellationEnabled = new Semaphore(1, 1);
            Log.WriteTrace("FenviLin: FenviLin object initialized.", Logger.RecordType.Hal);
        }

        /// <summary>
        /// Shutdown helpers run before any handle is disposed. Dispose must run only once: a second
        /// call reaches DeferredAmounts.Dispose on a null reference.
        /// </summary>
        public void Dispose()
        {
            FinalizeFormProcessIfRunning();
            TerminateTransactionInProcess();

            DeferredAmounts.Dispose();
            NoTransactionInProgress.Dispose();
            TransactionCancellationEnabled.Dispose();
            DeviceTransactionCancelEnabled.Dispose();

            NoTransactionInProgress = null;
            DeferredAmounts = null;
            DeviceTransactionCancelEnabled = null;
            TransactionCancellationEnabled = null;
            DeviceApi = null;
            Comm = null;
            Reporting = null;
            Processing = null;

            // The trace is written before Config is disposed and cleared, since Log goes through
            // Config and would fail afterwards.
            Log.WriteTrace("FenviLin: FenviLin object has been disposed.", Logger.RecordType.Hal);

            Config.Dispose();
            Config = null;
        }

        #region Card Entry and Card Data parsing methods

        /// <summary>
        /// Fills brand and card type from the selected AID, then needs tags 9F07, 5F28 and 9F40
        /// from the card, fetching them from the device when the entry response lacks any of them,
        /// and decides on the cashback prompt.
        /// </summary>
        private void ProcessEmvCardData(HalTransactionData txnData, CardData cardData)
        {
            Log.WriteTrace("FenviLin.ProcessEmvCardData: EMV response detected.", Logger.RecordType.Trace);

            // Error messages in this method use the transaction's locale, not the card locale
            // chosen later from tag 5F2D.
            var locale = txnData.SelectedLocale;

            var cardEntryResult = cardData.CardEntryData;
            cardData.CardBrand = Config.TransConfig.GetBrandByRid(cardEntryResult.SelectedAid);
            cardData.DetectedCardType = Config.ProcessorConfig.GetCardTypeByAID(cardData.SelectedAid);
            cardData.ServiceCode = cardEntryResult.ServiceCode != null ? new ServiceCodeData(cardEntryResult.ServiceCode) : null;

            var cardEntryResponseList = cardData.CardEntryData.ResponseList;

            var tag9F07 = default(byte[]);
            var tag5F28 = default(byte[]);
            var tag9F40 = default(byte[]);
            var tag5F2D = default(byte[]);

            // A null response list leaves all four tags null, which forces the device request
            // below.
            if (cardEntryResponseList != null)
            {
                tag9F07 = cardEntryResponseList.GetParameterValue<byte[]>("9F07");
                tag5F28 = cardEntryResponseList.GetParameterValue<byte[]>("5F28");
                tag9F40 = cardEntryResponseList.GetParameterValue<byte[]>("9F40");
                tag5F2D = cardEntryResponseList.GetParameterValue<byte[]>("5F2D");
            }

            // Only the three needed tags decide whether to ask the device; a missing 5F2D alone
            // doesn't trigger a request. When asked, all four values are replaced by the device's
            // answer, so a tag absent there stays null.
            if (tag9F07 == null || tag5F28 == null || tag9F40 == null)
            {
                // Additional EMV tags must be request from the device.
                Log.WriteTrace("FenviLin.ProcessEmvCardData: GetEmvTagsInfo.", Logger.RecordType.Trace);
                var tagsResult = DeviceApi.GetTags(new[] { 0x9F07, 0x5F28, 0x5F2D, 0x9F40 }, locale);
                var result = tagsResult.Result;
                if (tagsResult.Result.IsNotCompleted)
                {
                    Log.Write("FenviLin.ProcessEmvCardData: Error. Failed to retrieve 0x9F07, 0x5F28, 0x5F2D, 0x9F40 tags. " + result, Logger.RecordType.Error);
                    // A cancelled result gets the localized cancelled text; every other incomplete
                    // result gets the generic transaction error text.
                    throw new ErrorException("2", "Error", result.Message, result.Code, result.IsCancelled ? locale.TransactionCancelled : locale.TransactionError, "E");
                }

                cardEntryResponseList = tagsResult.Tags;
                tag9F07 = cardEntryResponseList.GetParameterValue<byte[]>("9F07");
                tag5F28 = cardEntryResponseList.GetParameterValue<byte[]>("5F28");
                tag9F40 = cardEntryResponseList.GetParameterValue<byte[]>("9F40");
                tag5F2D = cardEntryResponseList.GetParameterValue<byte[]>("5F2D");
            }

            // The 5F2D bytes are read as ASCII and looked up as a locale; without the tag the
            // transaction's locale is kept.
            cardData.SelectedLocale = tag5F2D != null ? Locale.Get(Encoding.ASCII.GetString(tag5F2D)) : txnData.SelectedLocale;

            // Unlike the contactless paths, parse failures here abort the transaction with an
            // InvalidResponse ErrorException, while a missing 9F07 or 5F28 just leaves the field
            // null.
            try
            {
                cardData.Auc = tag9F07 != null ? new AucData(tag9F07) : default(AucData?);
            }
            catch (Exception ex)
            {
                Log.Write("FenviLin.ProcessEmvCardData: Error. AUC parsing failed. " + ex.Message, Logger.RecordType.Error);
                throw new ErrorException("2", "Error", "Transaction failed. Error while parsing Application Usage Control data. " + ex.Message, CommandStatusType.InvalidResponse, locale.TransactionError, "E");
            }

            try
            {
                cardData.CountryCode = (tag5F28 != null) ? Emv.ParseCountryCode(tag5F28) : default(string);
            }
            catch (Exception ex)
            {
                Log.Write("FenviLin.ProcessEmvCardData: Error. Country Code parsing failed. " + ex.Message, Logger.RecordType.Error);
                throw new ErrorException("2", "Error", "Transaction failed. invalid response from the device. Country code cannot be parsed. " + ex.Message, CommandStatusType.InvalidResponse, locale.TransactionError, "E");
            }

            AdditionalTerminalCapabilities terminalCapabilities;
            try
            {
                // Tag 9F40 gets no null check, so its value goes to Parse exactly as it stands
                // after the device request.
                terminalCapabilities = AdditionalTerminalCapabilities.Parse(tag9F40);
            }
            catch (Exception ex)
            {
                Log.Write("FenviLin.ProcessEmvCardData: Error. Terminal Additional Capabilities parsing failed. " + ex.Message, Logger.RecordType.Error);
                throw new ErrorException("2", "Error", "Transaction failed. invalid response from the device. Additional terminal capabilities cannot be parsed. " + ex.Message, CommandStatusType.InvalidResponse, locale.TransactionError, "E");
            }

            // The prompt needs all four checks to pass: the transaction allows cashback, the AID
            // configuration allows it, service code, country and AUC allow it, and the additional
            // terminal capabilities report it. For example, an allowed AID with cashback enabled
            // but a parsed Cashback of false still gives false.
            var enabledInAidCb = Config.ProcessorConfig.IsCashbackAllowedForAID(cardData.SelectedAid);
            // The final argument is false here; the swiped and contactless MSD paths pass true.
            var enabledInAucCb = Emv.IsCardAllowCashback(cardData.ServiceCode, cardData.CountryCode, cardData.Auc, false);
            cardData.PromptForCashback = txnData.IsCashbackEnabled && enabledInAucCb && enabledInAidCb && terminalCapabilities.Cashback;

            Log.Write($"ProcessEmvCardData: Cashback: Enabled: {txnData.IsCashbackEnabled}, Allowed by AID: {enabledInAidCb}, Allowed by AUC: {enabledInAucCb}, Allowed by Additional Term Capabilities: {terminalCapabilities.Cashback}.", Logger.RecordType.Information);
        }

        /// <summary>
        /// Swiped data carries no EMV tags, so the locale is the default one, the country code is
        /// an empty string and AUC is null; the card type comes from the transaction's flags or,
        /// when they leave a choice, from a device prompt.
        /// </summary>
        private void ProcessMsrCardData(HalTransactionData txnData, CardData cardData, CallbackAsTask<string> statusUpdate)
        {
            Log.WriteTrace("FenviLin.ProcessMsrCardData: MSR response detected.", Logger.RecordType.Trace);

            var locale = Locale.Default();
            cardData.SelectedLocale = locale;
            var cardEntryResult = cardData.CardEntryData;

            // No country code, as MSR track data doesn't contains it
            cardData.CountryCode = string.Empty;
            cardData.Auc = null;

            // A null or empty service code leaves any existing cardData.ServiceCode untouched.
            if (!string.IsNullOrEmpty(cardEntryResult.ServiceCode))
            {
                cardData.ServiceCode = new ServiceCodeData(cardEntryResult.ServiceCode);
            }

            // True only when a cashback amount is present and nonzero: null gives false, 0 gives
            // false, 5 gives true.
            var IsCashbackSpecified = txnData.CashbackAmount != null && (txnData.CashbackAmount != 0 || txnData.CashbackAmount == null);
            // With cashback requested but not allowed on swiped cards, the method marks the type
            // Undefined and returns before any card type prompt.
            if (!Config.ProcessorConfig.IsCashbackEnabledOnMsr && IsCashbackSpecified)
            {
                // Reject if cashback is present and disallowed on MSR
                cardData.PromptForCashback = false;
                cardData.DetectedCardType = CardType.Undefined;
                return;
            }

            CardType detectedCardType;
            // && binds tighter than ||, so this reads as cashback requested OR (credit, gift and
            // loyalty all disabled); with every card kind disabled the first branch still picks
            // Debit. Example: credit and debit on, gift and loyalty off, no cashback, type sale
            // skips every shortcut and ends at the device prompt.
            if (IsCashbackSpecified || !txnData.IsCreditEnabled && !txnData.IsGiftCardEnabled && !txnData.IsLoyaltyCardEnabled)
            {
                detectedCardType = CardType.Debit;
            }
            else if (!txnData.IsDebitEnabled && !txnData.IsGiftCardEnabled && !txnData.IsLoyaltyCardEnabled)
            {
                detectedCardType = CardType.Credit;
            }
            else if (!txnData.IsCreditEnabled && !txnData.IsDebitEnabled && txnData.IsGiftCardEnabled && !txnData.IsLoyaltyCardEnabled)
            {
                detectedCardType = CardType.Gift;
            }
            else if (!txnData.IsCreditEnabled && !txnData.IsDebitEnabled && !txnData.IsGiftCardEnabled && txnData.IsLoyaltyCardEnabled)
            {
                detectedCardType = CardType.Loyalty;
            }
            else if (txnData.TransactionType != "sale" && txnData.TransactionType != "auth" && txnData.TransactionType != "offline" && txnData.TransactionType != "offlineauth")
            {
                detectedCardType = CardType.Undefined;
            }
            else
            {
                // The status text goes out before the blocking device call so the customer is told
                // to choose the card type.
                statusUpdate.Invoke(locale.PosCardTypeEntry);
                var response = DeviceApi.GetCardType(txnData, cardData);

                var result = response.Result;
                if (result.IsNotCompleted)
                {
                    // Cancellations, attendant cancellations, lost connections and missing
                    // responses all report as a cancelled transaction; any other failure reports
                    // as a transaction error.
                    switch (result.Code)
                    {
                        case CommandStatusType.Cancelled:
                        case CommandStatusType.CancelledByAttendant:
                        case CommandStatusType.ConnectionLost:
                        case CommandStatusType.NoResponse:
                            throw new ErrorException("2", "Error", result.Message, result.Code, locale.TransactionCancelled, "E");
                    }

                    throw new ErrorException("2", "Error", "Failed to obtain the card type.", result.Code, locale.TransactionError, "E");
                }

                detectedCardType = response.CardType;
            }

            Log.Write("ProcessMsrCardData: Detected card type: " + detectedCardType, Logger.RecordType.Information);

            cardData.DetectedCardType = detectedCardType;

            // EbtCash can only come from the device prompt here, since the flag branches above
            // choose Debit, Credit, Gift, Loyalty or Undefined.
            var enabledInCardTypeCb = detectedCardType == CardType.Debit || detectedCardType == CardType.EbtCash;
            var enabledInSvcCodeCb = Emv.IsCardAllowCashback(cardData.ServiceCode, null, null, true);
            // True when the entry mode is neither Msr nor ContactlessMsd; for those two modes
            // cashback additionally needs IsCashbackEnabledOnMsr.
            var posEntryMsr = cardEntryResult.PosEntryMode != CardEntryMode.Msr &&
                            cardEntryResult.PosEntryMode != CardEntryMode.ContactlessMsd;
            cardData.PromptForCashback = enabledInCardTypeCb && txnData.IsCashbackEnabled && enabledInSvcCodeCb &&
                                         (posEntryMsr || Config.ProcessorConfig.IsCashbackEnabledOnMsr);

            Log.Write($"ProcessEmvCardData: Cashback: Enabled: {txnData.IsCashbackEnabled}, Allowed by the Card Type: {enabledInCardTypeCb}, Allowed by Service Code: {enabledInSvcCodeCb}, POS Entry Mode is not MSR: {posEntryMsr} OR Enabled on MSR: {Config.ProcessorConfig.IsCashbackEnabledOnMsr}.", Logger.RecordType.Information);
        }

        /// <summary>
        /// Contactless MSD reads carry some EMV tags, so the response list has to be non-null here.
        /// Tags of the wrong length, or that fail to parse, are logged and treated as absent rather
        /// than failing the transaction.
        /// </summary>
        private void ProcessCtlsMsdCardData(HalTransactionData txnData, CardData cardData, CallbackAsTask<string> statusUpdate)
        {
            Log.WriteTrace("FenviLin.ProcessCtlsMsdCardData: Contactless MSR response detected.", Logger.RecordType.Trace);

            var cardEntryResponseList = cardData.CardEntryData.ResponseList;
            // Retrieve and parse locale
            var tagValue = cardEntryResponseList.GetParameterValue<byte[]>("5F2D");
            // The locale comes from tag 5F2D read as ASCII, otherwise the default; it is also the
            // locale of any error thrown below.
            var locale = cardData.SelectedLocale = tagValue != null ? Locale.Get(Encoding.ASCII.GetString(tagValue)) : Locale.Default();

            cardData.CardBrand = Config.TransConfig.GetBrandByRid(cardData.CardEntryData.SelectedAid);

            // Retrieve additional tags for EMV modes
            tagValue = cardEntryResponseList.GetParameterValue<byte[]>("9F07");
            // AUC is parsed only from exactly two bytes; any other length, or a parse error,
            // leaves Auc null.
            if (tagValue != null && tagValue.Length == 2)
            {
                try
                {
                    cardData.Auc = new AucData(tagValue);
                }
                catch (Exception ex)
                {
                    Log.Write("FenviLin.DeviceProcessTransaction: Error. AUC parsing failed. " + ex.Message, Logger.RecordType.Error);
                    cardData.Auc = null;
                }
            }
            else
            {
                cardData.Auc = null;
            }

            tagValue = cardEntryResponseList.GetParameterValue<byte[]>("5F28");
            // The country code also needs exactly two bytes, and falls back to null the same way.
            if (tagValue != null && tagValue.Length == 2)
            {
                try
                {
                    cardData.CountryCode = Emv.ParseCountryCode(tagValue);
                }
                catch (Exception ex)
                {
                    Log.Write("FenviLin.DeviceProcessTransaction: Error. Country Code parsing failed. " + ex.Message, Logger.RecordType.Error);
                    cardData.CountryCode = null;
                }
            }
            else
            {
                cardData.CountryCode = null;
            }

            // Unlike the other paths, the service code is built here without a null or empty
            // check.
            cardData.ServiceCode = new ServiceCodeData(cardData.CardEntryData.ServiceCode);

            var IsCashbackSpecified = txnData.CashbackAmount != null && (txnData.CashbackAmount != 0 || txnData.CashbackAmount == null);
            var processorCfg = Config.ProcessorConfig;
            // Cashback is evaluated only when the configuration collects it before card entry;
            // otherwise the prompt is off and the early rejection below is skipped as well.
            if (processorCfg.CashbackBeforeCardEntry)
            {
                // Because this rejection sits inside the CashbackBeforeCardEntry branch, a
                // requested cashback doesn't stop card type detection when that setting is off.
                if (!processorCfg.IsCashbackEnabledOnMsr && IsCashbackSpecified)
                {
                    // Reject if cashback is present and disallowed on MSR
                    cardData.PromptForCashback = false;
                    cardData.DetectedCardType = CardType.Undefined;
                    return;
                }

                tagValue = cardEntryResponseList.GetParameterValue<byte[]>("9F40");
                // A missing 9F40, one of any length other than five bytes, or one that fails to
                // parse counts as allowing cashback.
                var terminalCashbackEnabled = true;
                if (tagValue != null && tagValue.Length == 5)
                {
                    try
                    {
                        terminalCashbackEnabled = AdditionalTerminalCapabilities.Parse(tagValue).Cashback;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("FenviLin.DeviceProcessTransaction: Error. Country Code parsing failed. " + ex.Message, Logger.RecordType.Error);
                        terminalCashbackEnabled = true;
                    }
                }

                var enabledInAidCb = processorCfg.IsCashbackAllowedForAID(cardData.SelectedAid);
                var enabledInAucCb = Emv.IsCardAllowCashback(cardData.ServiceCode, cardData.CountryCode, cardData.Auc, true);
                // Compared with the contact EMV path, this also requires IsCashbackEnabledOnMsr.
                cardData.PromptForCashback = txnData.IsCashbackEnabled && enabledInAucCb && enabledInAidCb && terminalCashbackEnabled && processorCfg.IsCashbackEnabledOnMsr;

                Log.WriteTrace($"FenviLin.ProcessEmvCardData: Cashback: Enabled: {txnData.IsCashbackEnabled}, Allowed by AID: {enabledInAidCb}, Allowed by AUC: {enabledInAucCb}, Allowed by Additional Term Capabilities: {terminalCashbackEnabled}, Cashback enabled on MSR: {processorCfg.IsCashbackEnabledOnMsr}.", Logger.RecordType.Trace);
            }
            else
            {
                cardData.PromptForCashback = false;
            }

            CardType cardType;
            // With AID detection on, a Dual result is replaced by the configured
            // CtlsMsdDualAidCardType; if that is itself Dual, the flag checks below still resolve
            // it.
            if (processorCfg.IsCtlsMsdDetectCardTypeByAid)
            {
                cardType = processorCfg.GetCardTypeByAID(cardData.SelectedAid);
                if (cardType == CardType.Dual)
                {
                    cardType = processorCfg.CtlsMsdDualAidCardType;
                }
            }
            else
            {
                cardType = CardType.Dual;
            }

            if (cardType == CardType.Dual)
            {
                // Cashback requested or credit disabled forces Debit; this check runs before the
                // debit one, so with both credit and debit disabled the result is Debit.
                if (!txnData.IsCreditEnabled || IsCashbackSpecified)
                {
                    cardType = CardType.Debit;
                }
                else if (!txnData.IsDebitEnabled)
                {
                    cardType = CardType.Credit;
                }
                else
                {
                    statusUpdate.Invoke(locale.PosCardTypeEntry);
                    var response = DeviceApi.GetCardType(txnData, cardData);
                    if (response.Result.IsNotCompleted)
                    {
                        // Only a plain Cancelled result maps to the customer-cancel message; every
                        // other failure, attendant cancel included, reports as a transaction
                        // error.
                        if (response.Result.Code == CommandStatusType.Cancelled)
                        {
                            throw new ErrorException("2", "Error", locale.PosTransactionCancelledByCustomer, CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
                        }

                        throw new ErrorException("2", "Error", "Failed to obtain the card type.", response.Result.Code, locale.TransactionError, "E");
                    }

                    cardType = response.CardType;
                }
            }

            Log.Write("ProcessCtlsMsdCardData: Detected card type: " + cardType, Logger.RecordType.Information);

            cardData.DetectedCardType = cardType;
        }

        /// <summary>
        /// Makes no device calls: brand and card type come from the AID, and everything else from
        /// the tags the contactless read returned. AUC and country code parsing are not wrapped, so
        /// their exceptions reach the caller unchanged, and tag lengths are not checked.
        /// </summary>
        private void ProcessEmvCtlsCardData(HalTransactionData txnData, CardData cardData)
        {
            var cardEntryResult = cardData.CardEntryData;
            var cardEntryResponseList = cardData.CardEntryData.ResponseList;

            cardData.CardBrand = Config.TransConfig.GetBrandByRid(cardEntryResult.SelectedAid);

            cardData.DetectedCardType = Config.ProcessorConfig.GetCardTypeByAID(cardData.SelectedAid);

            var tagValue = cardEntryResponseList.GetParameterValue<byte[]>("9F07");
            cardData.Auc = (tagValue != null) ? new AucData(tagValue) : default(AucData?);

            tagValue = cardEntryResponseList.GetParameterValue<byte[]>("5F28");
            cardData.CountryCode = (tagValue != null) ? Emv.ParseCountryCode(tagValue) : null;

            if (cardEntryResult.ServiceCode != null)
            {
                cardData.ServiceCode = new ServiceCodeData(cardEntryResult.ServiceCode);
            }

            // As on the contactless MSD path, cashback is considered only when collected before
            // card entry, and an unusable 9F40 counts as allowing it.
            if (Config.ProcessorConfig.CashbackBeforeCardEntry)
            {
                tagValue = cardEntryResponseList.GetParameterValue<byte[]>("9F40");

                var terminalCashbackEnabled = true;
                if (tagValue != null && tagValue.Length == 5)
                {
                    try
                    {
                        terminalCashbackEnabled = AdditionalTerminalCapabilities.Parse(tagValue).Cashback;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("FenviLin.DeviceProcessTransaction: Error. Country Code parsing failed. " + ex.Message, Logger.RecordType.Error);
                        terminalCashbackEnabled = true;
                    }
                }

                var enabledInAidCb = Config.ProcessorConfig.IsCashbackAllowedForAID(cardData.SelectedAid);
                // Passes false like the contact EMV path, and no MSR cashback setting is required.
                var enabledInAucCb = Emv.IsCardAllowCashback(cardData.ServiceCode, cardData.CountryCode, cardData.Auc, false);
                cardData.PromptForCashback = txnData.IsCashbackEnabled && enabledInAucCb && enabledInAidCb && terminalCashbackEnabled;

                Log.WriteTrace($"FenviLin.ProcessEmvCardData: Cashback: Enabled: {txnData.IsCashbackEnabled}, Allowed by AID: {enabledInAidCb}, Allowed by AUC: {enabledInAucCb}, Allowed by Additional Term Capabilities: {terminalCashbackEnabled}.", Logger.RecordType.Trace);
            }
            else
            {
                cardData.PromptForCashback = false;
            }

            // Retrieve and parse locale
            tagValue = cardEntryResult.ResponseList.Where(param => param.Id == "5F2D").Select(param => (byte[])param.Value).FirstOrDefault();
            cardData.SelectedLocale = tagValue != null ? Locale.Get(Encoding.ASCII.GetString(tagValue)) : Locale.Default();
        }

        /// <summary>
        /// Keyed entry has no track or chip data, so service code, country code and AUC are cleared
        /// and the default locale is used.
        /// </summary>
        private void ProcessKeyedCardData(HalTransactionData txnData, CardData cardData, CallbackAsTask<string> statusUpdate)
        {
            Log.WriteTrace("FenviLin.ProcessKeyedCardData: Keyed response detected.", Logger.RecordType.Trace);

            var locale = cardData.SelectedLocale = Locale.Default();
            cardData.ServiceCode = null;
            cardData.CountryCode = null;
            cardData.Auc = null;

            var cbRequested = txnData.CashbackAmount != null && (txnData.CashbackAmount != 0 || txnData.CashbackAmount == null);
            var processorCfg = Config.ProcessorConfig;

            CardType detectedCardType;
            // Credit disabled or cashback requested gives Debit; otherwise Credit, unless credit
            // and debit are both on and the processor asks keyed cards to prompt. Example: credit
            // and debit on, no cashback and IsPromptForKeyedCardType false gives Credit without
            // asking the device.
            if (!txnData.IsCreditEnabled || cbRequested)
            {
                detectedCardType = CardType.Debit;
            }
            else if (!txnData.IsDebitEnabled || !processorCfg.IsPromptForKeyedCardType)
            {
                detectedCardType = CardType.Credit;
            }
            else
            {
                statusUpdate.Invoke(locale.PosCardTypeEntry);
                var response = DeviceApi.GetCardType(txnData, cardData);
                if (response.Result.IsNotCompleted)
                {
                    if (response.Result.Code == CommandStatusType.Cancelled)
                    {
                        throw new ErrorException("2", "Error", locale.PosTransactionCancelledByCustomer, CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
                    }

                    throw new ErrorException("2", "Error", "Failed to obtain the card type.", response.Result.Code, locale.TransactionError, "E");
                }

                detectedCardType = response.CardType;
            }

            Log.Write("ProcessKeyedCardData: Detected card type: " + detectedCardType, Logger.RecordType.Information);

            // Only a Debit type with keyed cashback enabled prompts; the transaction's
            // IsCashbackEnabled flag appears in the log but is not part of this condition.
            var enabledInCardTypeCb = detectedCardType == CardType.Debit;
            cardData.PromptForCashback = enabledInCardTypeCb && processorCfg.IsCashbackEnabledOnKeyed;

            Log.Write($"ProcessKeyedCardData: Cashback: Enabled: {txnData.IsCashbackEnabled}, Allowed by the Card Type: {enabledInCardTypeCb}, Enabled on Keyed: {processorCfg.IsCashbackEnabledOnKeyed}.", Logger.RecordType.Information);
        }

        /// <summary>
        /// Maps a failed card read result to its localized customer message; any value not listed,
        /// including results that are not errors, falls back to the generic card entry error text.
        /// </summary>
        private static string GetCardEntryErrorDescription(CardReadResultType cardEntryResult, Locale locale)
        {
            switch (cardEntryResult)
            {
                case CardReadResultType.ApplicationBlocked:
                    return locale.PosApplicationBlocked;
                case CardReadResultType.ChipReaderFailure:
                    return locale.PosReaderError;
                case CardReadResultType.ChipError:
                    return locale.PosBadCardRead;
                case CardReadResultType.BadCard:
                    return locale.PosBadCard;
                case CardReadResultType.CardNotSupported:
                    return locale.PosCardNotSupported;
                case CardReadResultType.CandidatesListEmpty:
                    return locale.PosCandidatesListEmpty;
                case CardReadResultType.TooManyBadSwipes:
                    return locale.PosTooManyBadSwipes;
                case CardReadResultType.CardRemoved:
                    return locale.PosCardRemoved;
                case CardReadResultType.ContactlessError:
                    return locale.PosContactlessError;
                case CardReadResultType.CancelledByCustomer:
                    return locale.PosTransactionCancelledByCustomer;
                case CardReadResultType.TimedOut:
                    return locale.PosTimeoutError;
                case CardReadResultType.PdolRequired:
                    return locale.PosPdolRequired;
                case CardReadResultType.CardExpired:
                    return locale.PosCardExpired;
                case CardReadResultType.TryAnotherInterface:
                    return locale.PosTryAnotherInterface;
                case CardReadResultType.DeclinedByTerminal:
                    return locale.PosDeclinedByTerminal;
            }

            return locale.PosCardEntryError;
        }
        #endregion
    }
}
