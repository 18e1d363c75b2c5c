/*
 * Implements device transaction cancellation and the per-transaction settings object.
 * DeviceTransactionCancel passes two non-waiting gates, asks DeviceApi to begin cancelling, waits
 * a bounded time for the running transaction to signal that it has returned, and then ends the
 * cancel on the device, either inline or on a background task. HalTransactionData turns a request
 * plus either a device or a keyed config into flags and amounts. It reports problems through
 * ErrorMessage instead of throwing, so callers must check ErrorMessage after construction.
 * SetCharges is shared by both constructors and by UpdateAmounts, which later applies deferred
 * amounts to the same object.
 */
using System;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.Data;
using DeviceFramework.CommonTypes;
using NorlaZa;
using DeviceTransactionRequest = NorlaZa.DeviceTransactionRequest;

namespace FenviLin
{

    /// <summary>Base class for all HAL implementations.</summary>
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        #region DeviceTransactionCancel

        /// <summary>
        /// Maps a device status to a user-facing text from the given locale. Completed yields an
        /// empty string, NoResponse and ConnectionLost share the connection-lost text, and every
        /// unlisted status falls back to the generic transaction error.
        /// </summary>
        private static string GetDeviceErrorMessage(CommandStatusType code, Locale locale)
        {
            switch (code)
            {
                case CommandStatusType.Completed:
                    return String.Empty;

                case CommandStatusType.Cancelled:
                    return locale.TransactionCancelled;

                case CommandStatusType.CancelledByAttendant:
                    return locale.TransactionCancelledByAttendant;

                case CommandStatusType.NoResponse:
                case CommandStatusType.ConnectionLost:
                    return locale.PosDeviceConnectionLost;

                default:
                    return locale.TransactionError;
            }
        }

        /// <summary>
        /// Every exit goes through ReportCancelReply, so each reply is logged. Response code "0"
        /// means success and "2" means any failure. The outer finally logs elapsed time and
        /// completion on all paths, including early returns and exceptions.
        /// </summary>
        public DeviceTransactionCancelReply DeviceTransactionCancel()
        {
            var execTimeCancel = new ExecutionTime();
            try
            {
                Log.Write("FenviLin.DeviceTransactionCancel: Starting.", Logger.RecordType.Hal);
                // A zero timeout makes this a try-only check, so a second concurrent cancel is
                // refused immediately instead of queuing behind the first.
                if (!DeviceTransactionCancelEnabled.WaitOne(0))
                {
                    Log.Write("DeviceTransactionCancel: Locking _deviceTransactionCancelLock failed. " +
                              "Cannot cancel, another cancel request is been processed.", Logger.RecordType.Error);
                    return ReportCancelReply(new DeviceTransactionCancelReply
                    {
                        responsecode = "2",
                        response     = "Error",
                        description  = "Cannot cancel, another cancel request is been processed.",
                    });
                }
                // This second gate lets other code block cancellation for a while. The first gate
                // is released before returning, so a refused attempt does not leave later cancels
                // locked out.
                if (!TransactionCancellationEnabled.WaitOne(0))
                {
                    DeviceTransactionCancelEnabled.ReleaseOne();
                    Log.Write("DeviceTransactionCancel: Locking _disableTransactionCancelLock failed. " +
                              "Cancellation is not allowed at the moment.", Logger.RecordType.Error);
                    return ReportCancelReply(new DeviceTransactionCancelReply
                    {
                        responsecode = "2",
                        response     = "Error",
                        description  = CancellationNotAllowedMessage,
                    });
                }

                // From here on both gates are held, and the finally below releases them in the
                // reverse order they were taken, whichever way this block exits.
                try
                {
                    Log.Write("DeviceTransactionCancel: Cancelling transaction.", Logger.RecordType.Information);
                    var locale = Locale.Default();

                    // The connection check runs only after both gates are taken, so this early
                    // return also reaches the finally that releases them.
                    if (this.DeviceApi == null)
                    {
                        Log.Write("DeviceTransactionCancel: Cannot cancel transaction, the device is not connected.", Logger.RecordType.Error);
                        return ReportCancelReply(new DeviceTransactionCancelReply
                        {
                            response    = "Error",
                            responsecode  = "2",
                            description = "Cannot cancel transaction, the device is not connected."
                        });
                    }

                    Log.WriteTrace("FenviLin.DeviceTransactionCancel: DeferredAmounts.Reset due to cancellation.", Logger.RecordType.Trace);
                    // Deferred amounts are cleared before the device is told to cancel, so amounts
                    // queued for the cancelled transaction are not applied afterwards.
                    DeferredAmounts.Reset();

                    Log.WriteTrace("FenviLin.DeviceTransactionCancel: DeviceApi.CancelBegin.", Logger.RecordType.Trace);
                    var cancelBeginResult = this.DeviceApi.CancelBegin(locale);
                    Log.WriteTrace("FenviLin.DeviceTransactionCancel: DeviceApi.CancelBegin Result: " + cancelBeginResult, Logger.RecordType.Trace);
                    // Rejected is treated as the device not supporting cancellation. The device's
                    // own message is passed back as the description, and CancelEnd is not called.
                    if (cancelBeginResult.Code == CommandStatusType.Rejected)
                    {
                        Log.Write("DeviceTransactionCancel: Transaction cancellation sequence returned Rejected code - cancellation is not supported. " +
                                  cancelBeginResult, Logger.RecordType.Error);
                        return ReportCancelReply(new DeviceTransactionCancelReply
                            {
                                response     = "Error",
                                responsecode = "2",
                                description= cancelBeginResult.Message
                            });
                    }

                    TransConfig cfg = Config.TransConfig;
                    Log.WriteTrace($"FenviLin.DeviceTransactionCancel: Waiting for the transaction method to finish and return. Timeout is {cfg.CancellationTxnWaitTimeout:N0} ms.", Logger.RecordType.Trace);
                    // Blocks for at most CancellationTxnWaitTimeout milliseconds until the
                    // transaction method signals that it has returned. For example, with a 5000 ms
                    // timeout, a transaction still running after 5 s takes the timeout branch.
                    if (!NoTransactionInProgress.WaitOne(cfg.CancellationTxnWaitTimeout))
                    {
                        Log.Write("DeviceTransactionCancel: Timeout occured while waiting for the transaction method to finish and return. " +
                                  "Cancellation failed.", Logger.RecordType.Error);
                        // On timeout, CancelEnd still has to pair with the CancelBegin above, so
                        // it runs on a background task and the caller gets an error reply without
                        // waiting. The finally releases both gates as this method returns, even if
                        // that task is still running.
                        Task.Run(() => CancellationEnd(cancelBeginResult, locale));
                        return ReportCancelReply(new DeviceTransactionCancelReply
                        {
                            responsecode = "2",
                            response     = "Error",
                            description  = "Transaction cancellation error.",
                        });
                    }

                    // The normal path calls CancelEnd inline, after the transaction has returned
                    // and before success is reported.
                    CancellationEnd(cancelBeginResult, locale);
                    Log.Write("DeviceTransactionCancel: Transaction successfully cancelled.", Logger.RecordType.Information);
                    return ReportCancelReply(new DeviceTransactionCancelReply
                    {
                        responsecode = "0",
                        response     = "Success",
                        description  = "Transaction cancelled.",
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions from the device calls or the wait are turned into an error reply
                    // whose description carries the exception message. The gates are still
                    // released by the finally.
                    Log.Write("DeviceTransactionCancel: Failed to cancel the transaction. " + ex.Message, Logger.RecordType.Error);
                    return ReportCancelReply(new DeviceTransactionCancelReply
                    {
                        responsecode = "2",
                        response     = "Error",
                        description  = "Cancelling transaction failed. " + ex.Message,
                    });
                }
                finally
                {
                    TransactionCancellationEnabled.ReleaseOne();
                    DeviceTransactionCancelEnabled.ReleaseOne();
                }
            }
            finally
            {
                Log.WriteTrace("FenviLin.DeviceTransactionCancel: " + execTimeCancel.Elapsed(), Logger.RecordType.ExecTime);
                Log.Write("FenviLin.DeviceTransactionCancel: Finished.", Logger.RecordType.Hal);
            }
        }

        /// <summary>
        /// Logs the reply's properties through LoggerExtensions and hands the same instance back,
        /// so callers can log and return in one expression.
        /// </summary>
        private DeviceTransactionCancelReply ReportCancelReply(DeviceTransactionCancelReply reply)
        {
            Log.Write("FenviLin.DeviceTransactionCancel: Return: " + LoggerExtensions.ParsePropsToString(reply), Logger.RecordType.Hal);
            return reply;
        }

        /// <summary>
        /// Finishes the device cancel sequence by passing CancelBegin's result back to
        /// DeviceApi.CancelEnd. It reads DeviceApi at call time, which matters when this runs on a
        /// background task.
        /// </summary>
        private void CancellationEnd(ResultType cancelBeginResult, Locale locale)
        {
            Log.WriteTrace("FenviLin.CancellationEnd: DeviceApi.CancelEnd.", Logger.RecordType.Trace);
            this.DeviceApi.CancelEnd(cancelBeginResult, locale);
        }

        #endregion

        /// <summary>
        /// Groups a result with the cardholder verification choices: whether to capture a PIN,
        /// whether to capture it outside the EMV flow, and the signature status.
        /// </summary>
        private struct SelectedCvmResponse
        {
            public ResultType Result { get; set; }
            public bool CapturePin { get; set; }
            public bool CapturePinOutsideEmvFlow { get; set; }
            public SignatureStatus SignatureStatus { get; set; }
        }

        internal partial class HalTransactionData : TransactionData, IDisposable
        {
            /// <summary>
            /// Used by both constructors when the amount cannot cover tip plus surcharge plus
            /// convenience fee.
            /// </summary>
            private const string AmountLessThanChargesMessage =
                "The request amount is less then the sum of tip, surcharge and fee. Tip, surcharge and fee provided in the request must be included in the amount";

            private Logger Log { get; set; }
            public string ErrorMessage { get; private set; }
            public DeviceTransactionRequest Request { get; private set; }
            /// <summary>
            /// These task properties are set from outside this class. Dispose clears them.
            /// </summary>
            public Task<AmountResponse> TaskGetSurcharge { get; set; }
            public Task<AmountResponse> TaskGetConvFee { get; set; }

            /// <summary>
            /// Builds settings for card-present entry. Any exception is caught and stored in
            /// ErrorMessage. The early returns for charge and amount errors also skip setting
            /// StatusUpdate at the end.
            /// </summary>
            public HalTransactionData(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Configuration config, Action<string> statusCallback, Logger log)
            {
                try
                {
                    Log = log;
                    Request = req;
                    IsCashbackEnabled = cfg.cfg_cashback.IsSet();
                    IsConfirmTotal = cfg.cfg_totals.IsSet();
                    IsAskForTip = cfg.cfg_tip.IsSet();
                    IsQuickChipEnabled = cfg.cfg_quickchip.IsSet();
                    IsSurchargeEnabled = cfg.cfg_surcharge.IsSet();
                    IsConvFeeEnabled = cfg.cfg_convenienceFee.IsSet();
                    IsCreditEnabled = cfg.cfg_credit.IsSet();
                    IsDebitEnabled = cfg.cfg_PINdebit.IsSet();
                    IsGiftCardEnabled = cfg.cfg_gift.IsSet();
                    IsLoyaltyCardEnabled = cfg.cfg_loyalty.IsSet();
                    IsEncryptionRequired = cfg.cfg_requireEncryption.IsSet();
                    IsSignatureEnabled = cfg.cfg_signature.IsSet();
                    // EMV stays enabled only when the transaction config allows it and the device
                    // config does not disable EMV entry.
                    IsEmvEnabled = cfg.cfg_emvEnabled.IsSet() && !config.DeviceConfig.DisableEmvEntry;
                    IsMsrEnabled = cfg.cfg_swipeEnabled.IsSet();
                    IsDeferredAmounts = cfg.cfg_deferredAmount.IsSet();
                    // Enabled only when industry_specifics exists, contains the key, and its value
                    // is set. A missing dictionary or key leaves it false.
                    IsVoidNeedCardEntry = req.industry_specifics != null
                                          && req.industry_specifics.ContainsKey("void_need_card_entry")
                                          && req.industry_specifics["void_need_card_entry"].IsSet();
                    int receipt;
                    // A missing or non-numeric cfg_receipt falls back to 0 before the cast to
                    // ReceiptType.
                    Receipt = (ReceiptType)(int.TryParse(cfg.cfg_receipt, out receipt) ? receipt : 0);
                    // EBT options are matched as case-insensitive substrings, so "cb,fs" enables
                    // cash benefits and food stamps but not cash disbursement. A blank value
                    // leaves all three flags unchanged.
                    if (!string.IsNullOrWhiteSpace(cfg.cfg_EBT))
                    {
                        IsEbtCashBenefitsEnabled = cfg.cfg_EBT.Contains("CB", StringComparison.OrdinalIgnoreCase);
                        IsEbtCashDisbursementEnabled = cfg.cfg_EBT.Contains("CD", StringComparison.OrdinalIgnoreCase);
                        IsEbtFoodStampsEnabled = cfg.cfg_EBT.Contains("FS", StringComparison.OrdinalIgnoreCase);
                    }

                    TransactionType = req.transtype.ToLower();
                    // The amount is parsed as mandatory and unwrapped with .Value. Any exception
                    // from parsing lands in the catch and becomes ErrorMessage.
                    RequestAmount = DataConverters.StringToDecimal(req.amount, 2, "'amount'", true).Value;
                    NoSignatureThreshold = DataConverters.StringToDecimal(cfg.cfg_NOCVM_SignatureThreshold, 2, "'cfg_NOCVM_SignatureThreshold'", false);
                    RequestTipAmount = DataConverters.StringToDecimal(req.gratuity, 2, "'gratuity'", false);
                    // A zero tip is stored as null, so the later "?? 0m" sums and null checks
                    // treat it the same as no tip.
                    if (RequestTipAmount == 0m)
                        RequestTipAmount = null;

                    // Runs the non-keyed charge rules. These may force QuickChip on, or may fail
                    // and leave ErrorMessage set. This happens before the transaction-type check
                    // below clears the charge flags.
                    if (!SetCharges(req.surcharge, req.conveniencefee, cfg.cfg_convenienceFeeLabel, log, false))
                        return;

                    // With deferred amounts the real amounts arrive later through UpdateAmounts,
                    // so contactless is turned off and the amount check is skipped here.
                    if (!IsDeferredAmounts)
                    {
                        // When EMV is disabled, ContactlessMode and IsContactlessEnabled keep
                        // their existing values.
                        if (IsEmvEnabled)
                        {
                            // "emv" selects EMV contactless and "msr" selects MSD. Any other value
                            // turns contactless off.
                            switch (cfg.cfg_contactlessMode.ToLower())
                            {
                                case "emv":
                                    ContactlessMode = ContactlessType.EMV;
                                    IsContactlessEnabled = true;
                                    break;
                                case "msr":
                                    ContactlessMode = ContactlessType.MSD;
                                    IsContactlessEnabled = true;
                                    break;
                                default:
                                    ContactlessMode = ContactlessType.None;
                                    IsContactlessEnabled = false;
                                    break;
                            }
                        }

                        // For example, amount 10.00 with tip 2.00 and surcharge 0.50 passes
                        // because 10.00 is not below 2.50. An amount of 2.00 fails, because the
                        // charges must already be included in the amount.
                        if (RequestAmount < (RequestTipAmount ?? 0m) + (RequestSurchargeAmount ?? 0m) + (RequestConvFeeAmount ?? 0m))
                        {
                            ErrorMessage = AmountLessThanChargesMessage;
                            return;
                        }
                    }
                    else
                    {
                        ContactlessMode = ContactlessType.None;
                        IsContactlessEnabled = false;
                    }

                    // "0" or empty gives RequestTC and "1" gives ForceOnline. Every other value,
                    // including null, falls to ForceDeclineAAC.
                    if (cfg.cfg_emvMerchantDecision == "0" || cfg.cfg_emvMerchantDecision == string.Empty)
                        MerchantDecision = MerchantDecisionType.RequestTC;
                    else if (cfg.cfg_emvMerchantDecision == "1")
                        MerchantDecision = MerchantDecisionType.ForceOnline;
                    else
                        MerchantDecision = MerchantDecisionType.ForceDeclineAAC;

                    // Only sale, auth, offline and offlineauth may carry surcharge, convenience
                    // fee, tip or cashback. Other types lose those flags, and also lose total
                    // confirmation when TotalAmount is zero.
                    if (TransactionType != "sale" && TransactionType != "auth" && TransactionType != "offline" && TransactionType != "offlineauth")
                    {
                        IsSurchargeEnabled = false;
                        IsConvFeeEnabled = false;
                        IsAskForTip = false;
                        IsCashbackEnabled = false;
                        if (TotalAmount == 0m)
                            IsConfirmTotal = false;
                    }

                    // At least one of EMV, swipe or tap must remain after the adjustments above.
                    // With deferred amounts, contactless is already off, so EMV or swipe must be
                    // enabled.
                    if (!IsEmvEnabled && !IsMsrEnabled && !IsContactlessEnabled)
                    {
                        ErrorMessage = "All EMV, Swipe and Tap card entry methods is disabled.";
                        return;
                    }

                    // Wraps statusCallback in a CallbackAsTask, together with a lambda that writes
                    // a given message to the log at Error level.
                    StatusUpdate = new CallbackAsTask<string>(statusCallback, message => log.Write(message, Logger.RecordType.Error), false);
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                }
            }

            /// <summary>
            /// Builds settings for manual entry. Manual entry and debit are always on, while
            /// cashback, contactless, QuickChip and deferred amounts are always off. Zip, address
            /// and CVV prompts come from the keyed config.
            /// </summary>
            public HalTransactionData(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<string> statusCallback, Logger log)
            {
                try
                {
                    Log = log;
                    Request = req;
                    IsCashbackEnabled = false;
                    IsConfirmTotal = cfg.cfg_totals.IsSet();
                    IsAskForTip = cfg.cfg_tip.IsSet();
                    IsSurchargeEnabled = cfg.cfg_surcharge.IsSet();
                    IsConvFeeEnabled = cfg.cfg_convenienceFee.IsSet();
                    IsCreditEnabled = cfg.cfg_credit.IsSet();
                    IsDebitEnabled = true;
                    IsGiftCardEnabled = cfg.cfg_gift.IsSet();
                    IsLoyaltyCardEnabled = cfg.cfg_loyalty.IsSet();
                    IsEncryptionRequired = cfg.cfg_requireEncryption.IsSet();
                    IsSignatureEnabled = cfg.cfg_signature.IsSet();
                    IsManualEnabled = true;
                    IsZipPrompt = cfg.cfg_zipprompt.IsSet();
                    IsAddressPrompt = cfg.cfg_addressprompt.IsSet();
                    IsContactlessEnabled = false;
                    ContactlessMode = ContactlessType.None;
                    IsCvvPrompt = cfg.cfg_cvv2prompt.IsSet();
                    IsQuickChipEnabled = false;
                    IsDeferredAmounts = false;
                    IsVoidNeedCardEntry = req.industry_specifics != null
                                          && req.industry_specifics.ContainsKey("void_need_card_entry")
                                          && req.industry_specifics["void_need_card_entry"].IsSet();
                    int receipt;
                    Receipt = (ReceiptType)(int.TryParse(cfg.cfg_receipt, out receipt) ? receipt : 0);
                    if (!string.IsNullOrWhiteSpace(cfg.cfg_EBT))
                    {
                        IsEbtCashBenefitsEnabled = cfg.cfg_EBT.Contains("CB", StringComparison.OrdinalIgnoreCase);
                        IsEbtCashDisbursementEnabled = cfg.cfg_EBT.Contains("CD", StringComparison.OrdinalIgnoreCase);
                        IsEbtFoodStampsEnabled = cfg.cfg_EBT.Contains("FS", StringComparison.OrdinalIgnoreCase);
                    }

                    TransactionType = req.transtype.ToLower();
                    RequestAmount = DataConverters.StringToDecimal(req.amount, 2, "'amount'", true).Value;
                    RequestTipAmount = DataConverters.StringToDecimal(req.gratuity, 2, "'gratuity'", false);
                    if (RequestTipAmount == 0m)
                        RequestTipAmount = null;

                    // The keyed path returns from SetCharges before any QuickChip handling, so it
                    // only parses charges and resolves surcharge versus fee conflicts.
                    if (!SetCharges(req.surcharge, req.conveniencefee, cfg.cfg_convenienceFeeLabel, log, true))
                        return;

                    NoSignatureThreshold = DataConverters.StringToDecimal(cfg.cfg_NOCVM_SignatureThreshold, 2, "'cfg_NOCVM_SignatureThreshold'", false);
                    MerchantDecision = MerchantDecisionType.RequestTC;

                    if (TransactionType != "sale" && TransactionType != "auth" && TransactionType != "offline" && TransactionType != "offlineauth")
                    {
                        IsSurchargeEnabled = false;
                        IsConvFeeEnabled = false;
                        IsAskForTip = false;
                        IsCashbackEnabled = false;
                        if (TotalAmount == 0m)
                            IsConfirmTotal = false;
                    }

                    // Set before the amount check, so a keyed object that fails only that check
                    // still has StatusUpdate.
                    StatusUpdate = new CallbackAsTask<string>(statusCallback, message => log.Write(message, Logger.RecordType.Error), false);

                    // IsDeferredAmounts is always false in this constructor, so the amount check
                    // always runs. Unlike the other constructor, it runs last and has no early
                    // return after it.
                    if (!IsDeferredAmounts
                        && RequestAmount < (RequestTipAmount ?? 0m) + (RequestSurchargeAmount ?? 0m) + (RequestConvFeeAmount ?? 0m))
                    {
                        ErrorMessage = AmountLessThanChargesMessage;
                    }
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                }
            }

            /// <summary>
            /// Parses the surcharge and fee, then settles conflicts and picks a display name. It
            /// returns false, with ErrorMessage set, when both request amounts are present or when
            /// deferred mode needs QuickChip.
            /// </summary>
            private bool SetCharges(string surcharge, string convenienceFee, string convFeeLabel, Logger log, bool isKeyed)
            {
                RequestSurchargeAmount = DataConverters.StringToDecimal(surcharge, 2, "'surcharge'", false);
                // Values that HasRequestSurcharge does not accept are normalised to null, matching
                // how tip is handled.
                if (!HasRequestSurcharge)
                    RequestSurchargeAmount = null;
                RequestConvFeeAmount = DataConverters.StringToDecimal(convenienceFee, 2, "'conveniencefee'", false);
                if (!HasRequestConvFee)
                    RequestConvFeeAmount = null;

                // Surcharge and convenience fee are mutually exclusive. When both are enabled in
                // config, surcharge wins and the fee is disabled with a warning instead of
                // failing.
                if (IsSurchargeEnabled && IsConvFeeEnabled)
                {
                    log.Write("Warning. DeviceKeyedTransactionConfig properties cfg_surcharge and cfg_convenienceFee is enabled both at the same time, " +
                              "they are mutually exclusive. Disabling cfg_convenienceFee to continue.", Logger.RecordType.Warning);
                    IsConvFeeEnabled = false;
                }

                // Both amounts present in the request cannot be resolved by turning a flag off, so
                // this is the one conflict that fails outright.
                if (HasRequestSurcharge && HasRequestConvFee)
                {
                    ErrorMessage = "Surcharge and convenience fee is present at the same time, those values are mutually exclusive";
                    return false;
                }

                // An amount in the request overrides the opposite config flag. A request surcharge
                // disables the fee flag, and a request fee disables the surcharge flag below.
                if (HasRequestSurcharge && IsConvFeeEnabled)
                {
                    log.Write("Warning. Surcharge amount is provided in the request and cfg_surcharge is enabled, " +
                              "convenience fee and surcharge are mutually exclusive. Disabling cfg_convenienceFee to continue.", Logger.RecordType.Warning);
                    IsConvFeeEnabled = false;
                }

                if (HasRequestConvFee && IsSurchargeEnabled)
                {
                    log.Write("Warning. Convenience fee amount is provided in the request and cfg_surcharge is enabled, " +
                              "convenience fee and surcharge are mutually exclusive. Disabling cfg_surcharge to continue.", Logger.RecordType.Warning);
                    IsSurchargeEnabled = false;
                }

                if (HasRequestConvFee)
                {
                    // The label is "name|message". For example, "Service Fee|Non-refundable" sets
                    // ChargeName to "Service Fee" and ChargeMessage to "Non-refundable". "|Note"
                    // keeps the locale's fee name and sets the message to "Note".
                    if (!string.IsNullOrEmpty(convFeeLabel))
                    {
                        string[] labelParts = convFeeLabel.Split('|');
                        ChargeName = !string.IsNullOrEmpty(labelParts[0]) ? labelParts[0] : Locale.Default().ConvFeeName;
                        if (labelParts.Length > 1)
                            ChargeMessage = labelParts[1];
                    }
                    else
                    {
                        ChargeName = Locale.Default().ConvFeeName;
                    }
                }
                else if (HasRequestSurcharge)
                {
                    ChargeName = Locale.Default().SurchargeName;
                }

                // Keyed entry stops here, so the QuickChip rules below apply only to card-present
                // and deferred updates.
                if (isKeyed)
                    return true;

                // Any charge, whether requested or merely enabled, needs QuickChip. In deferred
                // mode, QuickChip cannot be switched on this late, so the call fails. Otherwise
                // QuickChip is forced on with a warning.
                if (!IsQuickChipEnabled && (HasRequestConvFee || IsConvFeeEnabled || HasRequestSurcharge || IsSurchargeEnabled))
                {
                    if (IsDeferredAmounts)
                    {
                        log.Write("Warning. Convenience fee or surcharge is set, but the mode is not QuickChip. " +
                                  "Convenience fee or surcharge is supported only in a QuickChip mode. Forcing QuickChip.", Logger.RecordType.Warning);
                        ErrorMessage = "Convenience fee is set, but the mode is not QuickChip. Convenience fee is supported only in a QuickChip mode";
                        return false;
                    }

                    log.Write("Warning. Convenience fee or surcharge is set, but the mode is not QuickChip. " +
                              "Convenience fee or surcharge is supported only in a QuickChip mode. Forcing QuickChip.", Logger.RecordType.Warning);
                    IsQuickChipEnabled = true;
                }

                return true;
            }

            /// <summary>
            /// Applies deferred amounts to an existing object. Blank amount or gratuity fields keep
            /// their current values. Errors come back as a Rejected result instead of an exception.
            /// </summary>
            public ResultType UpdateAmounts(DeviceDeferredAmountRequest deferredAmounts)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(deferredAmounts.amount))
                        RequestAmount = DataConverters.StringToDecimal(deferredAmounts.amount, 2, "'amount'", true).Value;

                    if (!string.IsNullOrWhiteSpace(deferredAmounts.gratuity))
                    {
                        RequestTipAmount = DataConverters.StringToDecimal(deferredAmounts.gratuity, 2, "'gratuity'", false);
                        if (RequestTipAmount == 0m)
                            RequestTipAmount = null;
                    }

                    // The doSurcharge, doConvenienceFee and doTip flags from the deferred request
                    // replace the current flags, but only for transaction types that allow
                    // charges. This mirrors the constructors' type check.
                    bool chargesAllowed = TransactionType == "sale" || TransactionType == "auth"
                                          || TransactionType == "offline" || TransactionType == "offlineauth";
                    IsSurchargeEnabled = deferredAmounts.doSurcharge && chargesAllowed;
                    IsConvFeeEnabled = deferredAmounts.doConvenienceFee && chargesAllowed;
                    IsAskForTip = deferredAmounts.doTip && chargesAllowed;

                    // Reuses the non-keyed charge rules. When IsDeferredAmounts is set and
                    // QuickChip is off, any requested or enabled charge is rejected here.
                    return SetCharges(deferredAmounts.surcharge, deferredAmounts.conveniencefee, deferredAmounts.conveniencefee_label, Log, false)
                        ? ResultType.Completed
                        : new ResultType { Code = CommandStatusType.Rejected, Message = ErrorMessage };
                }
                catch (Exception ex)
                {
                    return new ResultType { Code = CommandStatusType.Rejected, Message = ex.Message };
                }
            }

            /// <summary>
            /// Disposes only tasks that have finished, because disposing a running Task throws.
            /// Both references are cleared either way, so unfinished tasks are simply released.
            /// </summary>
            public void Dispose()
            {
                if (TaskGetSurcharge != null && (TaskGetSurcharge.IsCompleted || TaskGetSurcharge.IsFaulted || TaskGetSurcharge.IsCanceled))
                    TaskGetSurcharge.Dispose();
                TaskGetSurcharge = null;

                if (TaskGetConvFee != null && (TaskGetConvFee.IsCompleted || TaskGetConvFee.IsFaulted || TaskGetConvFee.IsCanceled))
                    TaskGetConvFee.Dispose();
                TaskGetConvFee = null;
            }
        }
    }
}
