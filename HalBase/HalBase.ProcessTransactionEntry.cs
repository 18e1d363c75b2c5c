namespace FenviLin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using NorlaZa;
    using DeviceFramework;
    using DeviceFramework.CommonTypes;
    using DeviceFramework.Data;

    /// <summary>
    /// Base class for HAL implementations. The class implements the ITaldeToDevice interface to be used from TaldeTo.
    /// </summary>
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        #region Private methods

        /// <summary>
        /// Checks CID value and generates a CID object.
        /// </summary>
        /// <param name="cardData">CardData.</param>
        /// <returns>A CID object.</returns>
        private Tuple<ResultType, CID> GetCidFromTags(CardData cardData)
        {
            byte[] cidValue = cardData.CardEntryData.ResponseList.GetParameterValue<byte[]>("9F27");
            // A missing 9F27 is logged only as a warning, but the caller still gets
            // InvalidResponse and a null CID.
            if (cidValue == null)
            {
                Log.Write("GetCidFromTags: Warning. CID tag 9F27 is not found in the card data.", Logger.RecordType.Warning);
                return new Tuple<ResultType, CID>(new ResultType(CommandStatusType.InvalidResponse, "CID tag 9F27 is not found in the card data"), null);
            }
            // The CID must be exactly one byte. An empty or longer value is treated as an invalid
            // response and no CID object is built.
            if (cidValue.Length != 1)
            {
                Log.Write("GetCidFromTags: Error. CID tag 9F27 value is invalid.", Logger.RecordType.Error);
                return new Tuple<ResultType, CID>(new ResultType(CommandStatusType.InvalidResponse, "CID tag 9F27 value is invalid"), null);
            }

            // Create a CID object with the card type.
            var cid = new CID(cidValue[0]);
            Log.Write($"GetCidFromTags: Card returned CID of type {cid.OfType}.", Logger.RecordType.Information);
            return new Tuple<ResultType, CID>(ResultType.Completed, cid);
        }

        /// <summary>
        /// Processes CVM selected by the card.
        /// The function can be applied to contactless transactions.
        /// For Common Debit & contactless use attendant selected CVM.
        /// </summary>
        /// <param name="txnData">Transaction data.</param>
        /// <param name="cardData">Card data.</param>
        /// <param name="cid1">CID1 value of the card data.</param>
        /// <param name="isCommonDebit">If true, the selected AID is a Common Debit AID.</param>
        /// <returns> Response containing CVM status. </returns> 
        private SelectedCvmResponse GetCtlsOrQcSelectedCvm(HalTransactionData txnData, CardData cardData, CID cid1, bool isCommonDebit)
        {
            bool capturePin = false;
            SignatureStatus signatureStatus = SignatureStatus.NotNeeded;

            // The application shall request Combined CDCVM (0x06) from the CD terminal only if PIN‐online (0x20)
            // is the selected CVM and ODA did not return AAC.
            if (cid1 == null || cid1.IsAAC)
            {
                return new SelectedCvmResponse { Result = ResultType.Completed, CapturePin = capturePin, SignatureStatus = signatureStatus };
            }

            if (isCommonDebit && Config.ProcessorConfig.IsCommonDebitIgnoreSelectedCvm)
            {
                decimal cvmLimit = Config.ProcessorConfig.GetCtlsEmvCvmLimitByAid(cardData.SelectedAid);
                // For Common Debit with the card-selected CVM ignored, PIN is needed only above
                // the AID's contactless CVM limit or when there is nonzero cashback. For example,
                // with a 50.00 limit, a 50.00 total with no cashback needs no PIN, while 50.01
                // does.
                if (txnData.TotalAmount > cvmLimit || (txnData.CashbackAmount.HasValue && txnData.CashbackAmount.Value != 0))
                    capturePin = true;
                Log.Write($"CtlsOrQuickChipTransactionSequence: The selected AID {cardData.SelectedAid} is a Common Debit. " +
                          $"CVM limit: {cvmLimit:N2}, PIN entry: {capturePin}.", Logger.RecordType.Information);
                return new SelectedCvmResponse { Result = ResultType.Completed, CapturePin = capturePin, SignatureStatus = signatureStatus };
            }

            // Cash transactions with Combined Device CVM selected always result in Pin Bypass,
            // so set to Online Enciphered PIN if this is the case.
            byte cvmMethodByte = 0;
            bool wasForceCvmCdcvm = (txnData.CashbackAmount != null && txnData.CashbackAmount.Value != 0);
            CvmMethodType cvmMethod;
            // A CVM already reported by the terminal takes priority over tag 9F34. cvmMethodByte
            // is only filled from 9F34, so it stays 0 on the first path.
            if (cardData.CardEntryData.SelectedCvm != null)
            {
                cvmMethod = cardData.CardEntryData.SelectedCvm.Value;
            }
            else
            {
                // Get CVM result from tag 9F34.
                var cvmResult = new CvmResultType(cardData.CardEntryData.GetTagValue("9F34"));
                // Without a usable CVM result the CVM cannot be chosen, so an InvalidResponse is
                // returned and no PIN or signature is requested.
                if (!cvmResult.IsValid)
                {
                    return new SelectedCvmResponse { Result = new ResultType(CommandStatusType.InvalidResponse, "Unable to obtain selected CVM"), CapturePin = capturePin, SignatureStatus = signatureStatus };
                }
                cvmMethod = cvmResult.CvmMethod;
                cvmMethodByte = cvmResult.CvmMethodByte;
            }

            bool capturePinOutsideEmvFlow = false;
            // When cashback is requested on a contactless read, any CVM other than online PIN
            // becomes online enciphered PIN, and the PIN is captured outside the EMV flow. The CVM
            // byte is set to 0x02 so a later unsupported-CVM message shows the forced code.
            if (wasForceCvmCdcvm && cvmMethod != CvmMethodType.PinOnlineEnciphered && cardData.PosEntryMode.IsContactless())
            {
                cvmMethod = CvmMethodType.PinOnlineEnciphered;
                cvmMethodByte = 0x02;

                // Set custom strip data with KSN == null and EncryptedPinData == null to indicate online PIN
                // has to be captured outside the EMV flow. Applicable only in partial approval flow.
                capturePinOutsideEmvFlow = true;
            }

            switch (cvmMethod)
            {
                case CvmMethodType.FailCvm:
                case CvmMethodType.PinByIccPlain:
                case CvmMethodType.PinByIccEnciphered:
                case CvmMethodType.NoCvm:
                case CvmMethodType.NotPerformed:
                    break;

                case CvmMethodType.PinOnlineEnciphered:
                    capturePin = true;
                    break;

                // Offline PIN handled in the chip.
                // Need to check Service Code to determine signature requirement.
                case CvmMethodType.PinByIccPlainAndSig:
                case CvmMethodType.PinByIccEncipheredAndSig:
                case CvmMethodType.Signature:
                    // The signature flag is set for these methods, including the
                    // PIN-plus-signature ones, even though the offline PIN itself is checked by
                    // the chip.
                    signatureStatus = SignatureStatus.Needed;
                    break;

                // Only the UnionPay CDCVM action code 0x28 is accepted here. It asks for neither
                // PIN nor signature, and any other unlisted method fails the CVM step.
                default:
                    // Accept UnionPay CDCVM action code (0x28)
                    if (cvmMethodByte == 0x28 && cardData.CardBrand == Brand.UnionPay)
                    {
                        break;
                    }
                    return new SelectedCvmResponse { Result = new ResultType(CommandStatusType.InvalidResponse, $"Unsupported CVM action code '0x{cvmMethodByte:X2}'."), CapturePin = capturePin, SignatureStatus = signatureStatus };
            }

            Log.Write($"CtlsOrQuickChipTransactionSequence: Selected CVM method: {cvmMethod}, Capture PIN: {capturePin}, Signature: {signatureStatus}.", Logger.RecordType.Information);
                return new SelectedCvmResponse { Result = ResultType.Completed, CapturePin = capturePin, CapturePinOutsideEmvFlow = capturePinOutsideEmvFlow, SignatureStatus = signatureStatus };
        }

        /// <summary>
        /// Constructs status messages based on the transaction result.
        /// </summary>
        /// <param name="txnResult"> Transaction result. </param>
        /// <param name="locale"> Locale. </param>
        /// <returns> Status messages to display on the terminal display and PoS. </returns>
        private static ReplyMessageType GetStatusMessages(TransactionResult txnResult, Locale locale)
        {
            switch (txnResult)
            {
                case TransactionResult.Approved:
                    return new ReplyMessageType { Pos = locale.PosApproved, Device = locale.ApprovedMessage };
                case TransactionResult.ApprovedPartially:
                    return new ReplyMessageType { Pos = locale.PosApprovedPartially, Device = locale.ApprovedPartiallyMessage };
                case TransactionResult.InvalidPin:
                    return new ReplyMessageType { Pos = locale.PosDeclinedInvalidPin, Device = locale.InvalidPinDecline };
                case TransactionResult.PinTryExceeded:
                    return new ReplyMessageType { Pos = locale.PosDeclinedPinTryLimit, Device = locale.PinTryLimitExceeded };
                case TransactionResult.UnableToConnect:
                    return new ReplyMessageType { Pos = locale.PosDeclinedConnectionError, Device = locale.ConnectionErrorDecline };
                case TransactionResult.VoiceReferral:
                    return new ReplyMessageType { Pos = locale.PosDeclinedReferral, Device = locale.VoiceReferralDecline };
                // Any result not listed, including plain declines, falls back to the generic
                // declined messages.
                default:
                    return new ReplyMessageType { Pos = locale.PosDeclined, Device = locale.DeclinedMessage };
            }
        }

        /// <summary>
        /// Constructs status message for contact transactions depending on CID value and transaction result.
        /// </summary>
        /// <param name="cid2"> CID value. </param>
        /// <param name="txnResult"> Transaction result. </param>
        /// <param name="isApprovedPartially"> Flag indicating whether the transaction was approved for a lesser amount. </param>
        /// <param name="locale"> Locale. </param>
        /// <returns> Status messages to display on the terminal display and PoS. </returns>
        private static ReplyMessageType GetStatusMessagesContact(CID cid2, TransactionResult txnResult, bool isApprovedPartially, Locale locale)
        {
            // Only TC and AAC produce messages. Any other CID type returns an empty
            // ReplyMessageType with Pos and Device unset.
            switch (cid2.OfType)
            {
                // Successful
                case CidType.TC:
                    // A TC means the chip approved, so the host result is ignored here and only
                    // the partial-approval flag picks the wording.
                    return isApprovedPartially
                        ? new ReplyMessageType { Pos = locale.PosApprovedPartially, Device = locale.ApprovedPartiallyMessage }
                        : new ReplyMessageType { Pos = locale.PosApproved, Device = locale.ApprovedMessage };

                // Unsuccessful
                case CidType.AAC:
                    switch (txnResult)
                    {
                        // The host approved but the chip returned AAC, so the message is a chip
                        // decline, not an approval.
                        case TransactionResult.Approved:
                        case TransactionResult.ApprovedPartially:
                            return new ReplyMessageType { Pos = locale.PosDeclinedByChip, Device = locale.ChipDecline };
                        case TransactionResult.InvalidPin:
                            return new ReplyMessageType { Pos = locale.PosDeclinedInvalidPin, Device = locale.InvalidPinDecline };
                        case TransactionResult.PinTryExceeded:
                            return new ReplyMessageType { Pos = locale.PosDeclinedPinTryLimit, Device = locale.PinTryLimitExceeded };
                        case TransactionResult.UnableToConnect:
                            return new ReplyMessageType { Pos = locale.PosDeclinedConnectionError, Device = locale.ConnectionErrorDecline };
                        case TransactionResult.VoiceReferral:
                            return new ReplyMessageType { Pos = locale.PosDeclinedReferral, Device = locale.VoiceReferralDecline };
                        default:
                            return new ReplyMessageType { Pos = locale.PosDeclined, Device = locale.DeclinedMessage };
                    }
            }
            return new ReplyMessageType();
        }

        /// <summary>
        /// Compare the Total Amount with the Approved Amount.
        /// </summary>
        /// <param name="approvedAmountStr"> Approved amount amount as a string presented in the transaction result. </param>
        /// <param name="totalAmount"> Transaction request total amount. </param>
        /// <returns> True if approved amount is lower than the original request amount. </returns>
        private static bool IsApprovedPartially(string approvedAmountStr, decimal totalAmount)
        {
            // An amount that does not parse counts as not partial. Any difference counts, so an
            // approved amount above the total is also reported as partial, for example 12.00
            // approved against 10.00.
            return decimal.TryParse(approvedAmountStr, out decimal approvedAmount) && totalAmount != approvedAmount;
        }

        /// <summary>
        /// Derives the PIN outcome from the terminal response. Offline-only is assumed whenever no
        /// PIN was entered, the result is unknown, or no KSN came back; isOnlinePin is its
        /// negation. A PinSuccess with a KSN is therefore reported as online, and the same response
        /// without a KSN as offline.
        /// </summary>
        private static EncryptedPinData ProcessPinData(TransactionInitiationResponse emvTxnResponse, CallbackAsTask<string> statusUpdate, Locale locale, out bool isOnlinePin)
        {
            bool offlinePinOnly = (emvTxnResponse.PinResult == PinResultType.PinNotEntered || emvTxnResponse.PinResult == PinResultType.Unknown || (emvTxnResponse.PinKsn == null)) ? true : false;
            isOnlinePin = offlinePinOnly == true ? false : true;
            var encryptedPinData = new EncryptedPinData();

            // No online pin to process. Need only to display corresponding screen.
            if (offlinePinOnly == true)
            {
                // Offline branch: only a status message is shown. KSN and PIN block are still
                // copied through unchanged, so a caller can see a null KSN and tell that no online
                // PIN block is to be sent.
                switch (emvTxnResponse.PinResult)
                {
                    case PinResultType.PinSuccess:
                        // Display status update.
                        statusUpdate.Invoke(locale.PosPinOffline);
                        break;
                    case PinResultType.PinNotEntered:
                        break;
                    case PinResultType.PinFailed:
                        statusUpdate.Invoke(locale.PosPinError);
                        break;
                    case PinResultType.PinBypassed:
                        statusUpdate.Invoke(locale.PosPinBypassed);
                        break;
                }

                encryptedPinData.Result = ResultType.Completed;
                encryptedPinData.PinKsn = emvTxnResponse.PinKsn;
                encryptedPinData.PinBlock = emvTxnResponse.PinBlock; 
            }
            else
            {
                // Display status update.
                switch (emvTxnResponse.PinResult)
                {
                    case PinResultType.PinSuccess:
                        // In this branch isOnlinePin is always true, so PinSuccess always shows
                        // the online PIN message.
                        statusUpdate.Invoke(isOnlinePin ? locale.PosPinOnline : locale.PosPinOffline);
                        break;
                    case PinResultType.PinNotEntered:
                        break;
                    case PinResultType.PinFailed:
                        statusUpdate.Invoke(locale.PosPinError);
                        break;
                    case PinResultType.PinBypassed:
                        statusUpdate.Invoke(locale.PosPinBypassed);
                        break;
                }

                encryptedPinData.Result = ResultType.Completed;
                encryptedPinData.PinKsn = emvTxnResponse.PinKsn;
                encryptedPinData.PinBlock = emvTxnResponse.PinBlock;
            }

            return encryptedPinData;
        }

        /// <summary>
        /// Unlocks _disableTransactionCancelLock to enable transaction cancellation.
        /// </summary>
        private void EnableTransactionCancellation(string caller)
        {
            // When cancelling after posting is allowed, the cancellation signal is never touched,
            // so enable and disable stay paired only while this setting is false.
            if (Config.TransConfig.AllowCancelAfterPost)
                return;

             try
            {
                // Releasing the signal lets a pending cancel go ahead. Any exception here is only
                // traced and never reaches the caller, so the transaction flow carries on.
                TransactionCancellationEnabled.ReleaseOne();
                Log.WriteTrace($"FenviLin.{caller}: Unlocked _disableTransactionCancelLock.", Logger.RecordType.Trace);
            }
            catch
            {
                Log.WriteTrace($"FenviLin.{caller}: Error unlocking _disableTransactionCancelLock.", Logger.RecordType.Trace);
            }
        }

        /// <summary>
        /// Locks _disableTransactionCancelLock to disable transaction cancellation.
        /// </summary>
        private void DisableTransactionCancellation(string caller, Locale locale)
        {
            // Same setting as in EnableTransactionCancellation. Both must read it the same way, or
            // a lock taken here would never be released.
            if (Config.TransConfig.AllowCancelAfterPost)
                return;

            // WaitOne(0) does not block: it takes the signal at once or fails. A failure means a
            // cancellation already holds it, so the sale is stopped with an attendant-cancel error
            // and not posted.
            if (!TransactionCancellationEnabled.WaitOne(0))
            {
                Log.WriteTrace($"FenviLin.{caller}: Locking _disableTransactionCancelLock failed, cancellation in progress. Returning.", Logger.RecordType.Trace);
                throw new ErrorException("2", "Error", "Cancelled by the attendant.", CommandStatusType.CancelledByAttendant, locale.TransactionCancelledByAttendant, "E");
            }
            Log.WriteTrace($"FenviLin.{caller}: Locked _disableTransactionCancelLock.", Logger.RecordType.Trace);
        }

        #endregion

        #region Interface methods

        /// <summary>
        /// Processes a card-read transaction. Starts a thread and wait for the result of the transaction with timeout checks.
        /// Logs the configuration and transaction data if 'Hal' is specified as log record type.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="replyCallback"> Transaction reply callback. Upon completion invokes the callback to send reply to the TaldeTo. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            Action<string> statusCallbackLocal;
            Action<DeviceTransactionReply> replyCallbackLocal;
            Func<string, Dictionary<string, string>> iiasCallbackLocal;
            Func<Dictionary<string, string>> iiasBinLookupCallbackLocal;

            // Only when Hal logging is on are the callbacks wrapped so that every status, reply
            // and IIAS exchange is logged. Otherwise the originals are passed through unchanged.
            if (Log.Outputs(Logger.RecordType.Hal))
            {
                Log.Write("FenviLin.DeviceProcessTransaction(cfg, req, replyCallback, statusCallback).", Logger.RecordType.Hal);
                LogCallData("DeviceProcessTransaction", cfg, req, replyCallback, statusCallback, iiasCallback: null, iiasBinLookupCallback: null, statusCallbackOut: out statusCallbackLocal, replyCallbackLocalOut: out replyCallbackLocal, iiasCallbackOut: out iiasCallbackLocal, iiasBinLookupCallbackOut: out iiasBinLookupCallbackLocal);
            }
            else
            {
                statusCallbackLocal = statusCallback;
                replyCallbackLocal = replyCallback;
            }

            var txnData = GetTransactionData(cfg, req, statusCallbackLocal, replyCallbackLocal);
            if (txnData == null)
            {
                return;
            }

            // No IIAS callback is passed, and false marks this as not a BIN-lookup flow.
            ProcessTransaction(txnData, replyCallbackLocal, null, false);
        }

        /// <summary>
        /// Processes a card-read transaction. Starts a thread and wait for the result of the transaction with timeout checks.
        /// Logs the configuration and transaction data if 'Hal' is specified as log record type.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="replyCallback"> Transaction reply callback. Upon completion invokes the callback to send reply to the TaldeTo. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        /// <param name="iiasCallback"> Callback to step into the currently suspended ProcessTransaction to receive the IIAS request parameters and provide the reply. </param>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            Action<string> statusCallbackLocal;
            Action<DeviceTransactionReply> replyCallbackLocal;
            Func<string, Dictionary<string, string>> iiasCallbackLocal;
            Func<Dictionary<string, string>> iiasBinLookupCallbackLocal;

            if (Log.Outputs(Logger.RecordType.Hal))
            {
                Log.Write("FenviLin.DeviceProcessTransaction(cfg, req, replyCallback, statusCallback, iiasCallback).", Logger.RecordType.Hal);
                LogCallData("DeviceProcessTransaction", cfg, req, replyCallback, statusCallback, iiasCallback, iiasBinLookupCallback: null, statusCallbackOut: out statusCallbackLocal, replyCallbackLocalOut: out replyCallbackLocal, iiasCallbackOut: out iiasCallbackLocal, iiasBinLookupCallbackOut: out iiasBinLookupCallbackLocal);
            }
            else
            {
                statusCallbackLocal = statusCallback;
                replyCallbackLocal = replyCallback;
                // Only the callbacks this overload uses are assigned. The unused out locals stay
                // unassigned and are never read.
                iiasCallbackLocal = iiasCallback;
            }

            var txnData = GetTransactionData(cfg, req, statusCallbackLocal, replyCallbackLocal);
            if (txnData == null)
            {
                return;
            }

            ProcessTransaction(txnData, replyCallbackLocal, iiasCallbackLocal, false);
        }

        /// <summary>
        /// Processes a card-read transaction. Starts a thread and wait for the result of the transaction with timeout checks.
        /// Logs the configuration and transaction data if 'Hal' is specified as log record type.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="replyCallback"> Transaction reply callback. Upon completion invokes the callback to send reply to the TaldeTo. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        /// <param name="iiasBinLookupCallback"> Callback to step into the currently suspended ProcessTransaction to receive the BIN look up request parameters and provide the reply. </param>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBinLookupCallback)
        {
            Action<string> statusCallbackLocal;
            Action<DeviceTransactionReply> replyCallbackLocal;
            Func<string, Dictionary<string, string>> iiasCallbackLocal;
            Func<Dictionary<string, string>> iiasBinLookupCallbackLocal;

            if (Log.Outputs(Logger.RecordType.Hal))
            {
                Log.Write("FenviLin.DeviceProcessTransaction(cfg, req, replyCallback, statusCallback, iiasCallback).", Logger.RecordType.Hal);
                LogCallData("DeviceProcessTransaction", cfg, req, replyCallback, statusCallback, iiasCallback: null, iiasBinLookupCallback: iiasBinLookupCallback, statusCallbackOut: out statusCallbackLocal, replyCallbackLocalOut: out replyCallbackLocal, iiasCallbackOut: out iiasCallbackLocal, iiasBinLookupCallbackOut: out iiasBinLookupCallbackLocal);
            }
            else
            {
                statusCallbackLocal = statusCallback;
                replyCallbackLocal = replyCallback;
                iiasBinLookupCallbackLocal = iiasBinLookupCallback;
            }

            var txnData = GetTransactionData(cfg, req, statusCallbackLocal, replyCallbackLocal);
            if (txnData == null)
            {
                return;
            }

            // The BIN-lookup callback takes no argument, so it is adapted to the IIAS signature by
            // discarding the string. true tells ProcessTransaction this is the BIN-lookup flow.
            ProcessTransaction(txnData, replyCallbackLocal, _ => iiasBinLookupCallbackLocal(), true);
        }

        /// <summary>
        /// Initializes transaction configuration data and performs basic validation.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        /// <param name="replyCallback"> Transaction reply callback. The method is used to send a reply to the TaldeTo if transaction configuration is invalid. </param>
        /// <returns> Transaction configuration data. </returns>
        private HalTransactionData GetTransactionData(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<string> statusCallback, Action<DeviceTransactionReply> replyCallback)
        {
            // The full reflected configuration and request are written only when the log target is
            // Disabled or Console.
            if (Log.LogOutputTarget == Logger.OutputTarget.Disabled || Log.LogOutputTarget == Logger.OutputTarget.Console)
            {
                Log.Write($"DeviceProcessTransaction parameters:{Environment.NewLine}Transaction configuration:{Environment.NewLine}{cfg.ReflectProperties()}{Environment.NewLine}Transaction parameters:{Environment.NewLine}{req.ReflectProperties()}{Environment.NewLine}", Logger.RecordType.Information);
            }

            // Initialize transaction configuration data and event objects.
            var txnData = new HalTransactionData(cfg, req, Config, statusCallback, Log);

            // A configuration error is answered straight away through the reply callback with
            // response code "2" and approved "E". Null is returned so the caller stops before
            // ProcessTransaction.
            if (txnData.ErrorMessage != null)
            {
                Log.Write("DeviceProcessTransaction: Error. Failed to configure the transaction. " + txnData.ErrorMessage, Logger.RecordType.Error);
                replyCallback.Invoke(new DeviceTransactionReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Transaction configuration error. " + txnData.ErrorMessage,
                    approved = "E",
                    receiptstatus = "NotNeeded"
                });
                return null;
            }

            return txnData;
        }

        /// <summary>
        /// Logs transaction data. This is to be called only if 'Hal' is specified as log record type.
        /// </summary>
        private void LogCallData<TConfig, TRequest>(string callerName, TConfig cfg, TRequest req,
            Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback,
            Func<string, Dictionary<string, string>> iiasCallback, Func<Dictionary<string, string>> iiasBinLookupCallback,
            out Action<string> statusCallbackOut, out Action<DeviceTransactionReply> replyCallbackLocalOut,
            out Func<string, Dictionary<string, string>> iiasCallbackOut, out Func<Dictionary<string, string>> iiasBinLookupCallbackOut)
        {
            // The out parameters get the raw callbacks first, so they are always assigned even
            // when Hal logging is off and the method returns early.
            statusCallbackOut = statusCallback;
            replyCallbackLocalOut = replyCallback;
            iiasCallbackOut = iiasCallback;
            iiasBinLookupCallbackOut = iiasBinLookupCallback;
            if (!Log.Outputs(Logger.RecordType.Hal))
                return;

            Log.Write("FenviLin." + callerName + ": cfg: " + cfg.ParsePropsToString(), Logger.RecordType.Hal);
            Log.Write("FenviLin." + callerName + ": req: " + req.ParsePropsToString(), Logger.RecordType.Hal);
            Log.Write("FenviLin." + callerName + ": replyCallback: " + (replyCallback != null ? "[present]" : "[null]"), Logger.RecordType.Hal);
            Log.Write("FenviLin." + callerName + ": statusCallback: " + (statusCallback != null ? "[present]" : "[null]"), Logger.RecordType.Hal);
            Log.Write("FenviLin." + callerName + ": iiasCallback: " + (iiasCallback != null ? "[present]" : "[null]"), Logger.RecordType.Hal);

            // Prepare local logged callback objects for use from this method and pass out.
            Action<DeviceTransactionReply> replyCallbackLocal = null;
            // Each wrapper is created only for a non-null callback, so a null callback stays null
            // and is not turned into a wrapper that would fail when called.
            if (replyCallback != null)
            {
                replyCallbackLocal = (reply) => { Log.Write("FenviLin." + callerName + ": reply: " + reply.ParsePropsToString(), Logger.RecordType.Hal); replyCallback(reply); };
                replyCallbackLocalOut = replyCallbackLocal;
            }
            Action<string> statusCallbackLocal = null;
            if (statusCallback != null)
            {
                statusCallbackLocal = (status) => { Log.Write("FenviLin." + callerName + ": status: " + status, Logger.RecordType.Hal); statusCallback(status); };
                statusCallbackOut = statusCallbackLocal;
            }
            Func<string, Dictionary<string, string>> iiasCallbackLocal = null;
            if (iiasCallback != null)
            {
                iiasCallbackLocal = (iiasInfo) =>
                {
                    Log.Write("FenviLin." + callerName + ": iiasInfo: " + iiasInfo, Logger.RecordType.Hal);
                    // The response is logged after the inner callback returns. If the callback
                    // throws, its response line is not logged.
                    Dictionary<string, string> iiasInfoResponse = iiasCallback(iiasInfo);
                    Log.Write("FenviLin." + callerName + ": Retrun iiasInfoResponse: " + iiasInfoResponse.ParsePropsToString(), Logger.RecordType.Hal);
                    return iiasInfoResponse;
                };
                iiasCallbackOut = iiasCallbackLocal;
            }
            Func<Dictionary<string, string>> iiasBinLookupCallbackLocal = null;
            if (iiasBinLookupCallback != null)
            {
                iiasBinLookupCallbackLocal = () =>
                {
                    Log.Write("FenviLin." + callerName + ": iiasBinLookupInfo", Logger.RecordType.Hal);
                    Dictionary<string, string> iiasBinLookupResponse = iiasBinLookupCallback();
                    Log.Write("FenviLin." + callerName + ": Retrun iiasBinLookupResponse: " + iiasBinLookupResponse.ParsePropsToString(), Logger.RecordType.Hal);
                    return iiasBinLookupResponse;
                };
                iiasBinLookupCallbackOut = iiasBinLookupCallbackLocal;
            }
        }

        /// <summary>
        /// Processes a keyed transaction. Starts a thread and wait for the result of the transaction with timeout checks.
        /// Logs the configuration and transaction data if 'Hal' is specified as log record type.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="replyCallback"> Transaction reply callback. Upon completion invokes the callback to send reply to the TaldeTo. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            Action<string> statusCallbackLocal;
            Action<DeviceTransactionReply> replyCallbackLocal;
            Func<string, Dictionary<string, string>> iiasCallbackLocal;
            Func<Dictionary<string, string>> iiasBinLookupCallbackLocal;

            if (Log.Outputs(Logger.RecordType.Hal))
            {
                Log.Write("FenviLin.DeviceProcessKeyedTransaction(cfg, req, replyCallback, statusCallback).", Logger.RecordType.Hal);
                LogCallData("DeviceProcessKeyedTransaction", cfg, req, replyCallback, statusCallback, iiasCallback: null, iiasBinLookupCallback: null, statusCallbackOut: out statusCallbackLocal, replyCallbackLocalOut: out replyCallbackLocal, iiasCallbackOut: out iiasCallbackLocal, iiasBinLookupCallbackOut: out iiasBinLookupCallbackLocal);
            }
            else
            {
                statusCallbackLocal = statusCallback;
                replyCallbackLocal = replyCallback;
            }

            var txnData = GetTransactionData(cfg, req, statusCallbackLocal, replyCallbackLocal);
            if (txnData == null)
            {
                return;
            }

            ProcessTransaction(txnData, replyCallbackLocal, null, false);
        }

        /// <summary>
        /// Processes a keyed transaction. Starts a thread and wait for the result of the transaction with timeout checks.
        /// Logs the configuration and transaction data if 'Hal' is specified as log record type.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="replyCallback"> Transaction reply callback. Upon completion invokes the callback to send reply to the TaldeTo. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        /// <param name="iiasCallback"> Callback to step into the currently suspended ProcessKeyedTransaction to receive the IIAS request parameters and provide the reply. </param>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            Action<string> statusCallbackLocal;
            Action<DeviceTransactionReply> replyCallbackLocal;
            Func<string, Dictionary<string, string>> iiasCallbackLocal;
            Func<Dictionary<string, string>> iiasBinLookupCallbackLocal;

            if (Log.Outputs(Logger.RecordType.Hal))
            {
                Log.Write("FenviLin.DeviceProcessKeyedTransaction(cfg, req, replyCallback, statusCallback, iiasCallback).", Logger.RecordType.Hal);
                LogCallData("DeviceProcessKeyedTransaction", cfg, req, replyCallback, statusCallback, iiasCallback, iiasBinLookupCallback: null, statusCallbackOut: out statusCallbackLocal, replyCallbackLocalOut: out replyCallbackLocal, iiasCallbackOut: out iiasCallbackLocal, iiasBinLookupCallbackOut: out iiasBinLookupCallbackLocal);
            }
            else
            {
                statusCallbackLocal = statusCallback;
                replyCallbackLocal = replyCallback;
                iiasCallbackLocal = iiasCallback;
            }

            var txnData = GetTransactionData(cfg, req, statusCallbackLocal, replyCallbackLocal);
            if (txnData == null)
            {
                return;
            }

            ProcessTransaction(txnData, replyCallbackLocal, iiasCallbackLocal, false);
        }

        /// <summary>
        /// Processes a keyed transaction. Starts a thread and wait for the result of the transaction with timeout checks.
        /// Logs the configuration and transaction data if 'Hal' is specified as log record type.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="replyCallback"> Transaction reply callback. Upon completion invokes the callback to send reply to the TaldeTo. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        /// <param name="iiasBinLookupCallback"> Callback to step into the currently suspended ProcessKeyedTransaction to receive the BIN look up request parameters and provide the reply. </param>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBinLookupCallback)
        {
            Action<string> statusCallbackLocal;
            Action<DeviceTransactionReply> replyCallbackLocal;
            Func<string, Dictionary<string, string>> iiasCallbackLocal;
            Func<Dictionary<string, string>> iiasBinLookupCallbackLocal;

            if (Log.Outputs(Logger.RecordType.Hal))
            {
                Log.Write("FenviLin.DeviceProcessKeyedTransaction(cfg, req, replyCallback, statusCallback, iiasBinLookupCallback).", Logger.RecordType.Hal);
                LogCallData("DeviceProcessTransaction", cfg, req, replyCallback, statusCallback, iiasCallback: null, iiasBinLookupCallback: iiasBinLookupCallback, statusCallbackOut: out statusCallbackLocal, replyCallbackLocalOut: out replyCallbackLocal, iiasCallbackOut: out iiasCallbackLocal, iiasBinLookupCallbackOut: out iiasBinLookupCallbackLocal);
            }
            else
            {
                statusCallbackLocal = statusCallback;
                replyCallbackLocal = replyCallback;
                iiasBinLookupCallbackLocal = iiasBinLookupCallback;
            }

            var txnData = GetTransactionData(cfg, req, statusCallbackLocal, replyCallbackLocal);
            if (txnData == null)
            {
                return;
            }

            // Same adaptation as the card-read BIN-lookup overload. The caller name passed to
            // LogCallData is "DeviceProcessTransaction", so its log lines carry that name.
            ProcessTransaction(txnData, replyCallbackLocal, _ => iiasBinLookupCallbackLocal(), true);
        }

        /// <summary>
        /// Initializes transaction configuration data and performs basic validation.
        /// </summary>
        /// <param name="cfg"> Transaction configuration. </param>
        /// <param name="req"> Transaction parameters. </param>
        /// <param name="statusCallback"> Transaction status update callback. Periodically invokes the callback to show the status of the transaction on the PoS. </param>
        /// <param name="replyCallback"> Transaction reply callback. The method is used to send a reply to the TaldeTo if transaction configuration is invalid. </param>
        /// <returns> Transaction configuration data. </returns>
        private HalTransactionData GetTransactionData(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<string> statusCallback, Action<DeviceTransactionReply> replyCallback)
        {
            if (Log.LogOutputTarget == Logger.OutputTarget.Disabled || Log.LogOutputTarget == Logger.OutputTarget.Console)
            {
                Log.Write($"DeviceProcessTransaction parameters:{Environment.NewLine}Transaction configuration:{Environment.NewLine}{cfg.ReflectProperties()}{Environment.NewLine}Transaction parameters:{Environment.NewLine}{req.ReflectProperties()}{Environment.NewLine}", Logger.RecordType.Information);
            }

            // Initialize transaction configuration data and event objects.
            var txnData = new HalTransactionData(cfg, req, statusCallback, Log);
            
            if (txnData.ErrorMessage != null)
            {
                // Unlike the card-read overload, this failure is logged as Information, not Error.
                Log.Write("DeviceProcessKeyedTransaction: Error. Failed to configure the transaction. " + txnData.ErrorMessage, Logger.RecordType.Information);
                replyCallback.Invoke(new DeviceTransactionReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Transaction configuration error. " + txnData.ErrorMessage,
                    approved = "E",
                    receiptstatus = "NotNeeded"
                });
                return null;
            }

            return txnData;
        }

        #endregion
    }
}
