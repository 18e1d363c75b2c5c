/*
 * Runs one card-payment transaction on the device from request to reply, and also accepts deferred
 * amounts while a transaction is running. ProcessTransaction takes a lock so only one transaction
 * runs at a time, then runs a fixed chain of steps that each return a ResultType; the first step
 * that is not completed ends the run through FinalizeWithError. Void, reversal, force, offline
 * force and transaction lookup requests skip card entry and are answered by
 * PerformTransactionWithoutCardEntry. Card transactions loop so an invalid online PIN can be
 * retried, then post the card data, capture a signature and print the receipt. Shared state
 * includes NoTransactionInProgress, which PrepareAndValidate resets and DeviceSetDeferredAmount
 * checks, and TransactionCancellationEnabled, which is taken and returned around posting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using TaldeTo;
using NorlaZa;
using Extensions = DeviceFramework.Data.Extensions;

namespace FenviLin
{
    /// <summary>
    /// The FenviLin class.
    /// </summary>
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        /// <summary>
        /// Sets the deferred amount.
        /// </summary>
        /// <param name="deferredAmount">Deferred amount data.</param>
        public void DeviceSetDeferredAmount(DeviceDeferredAmountRequest deferredAmount)
        {
            // Timing starts before the checks, so the finally block logs the elapsed time even
            // when the request is rejected early.
            var execTime = new ExecutionTime();
            try
            {
                Log.Write("FenviLin.DeviceSetDeferredAmount: Starting.", Logger.RecordType.Hal);
                Log.Write("FenviLin.DeviceSetDeferredAmount: Request: " + deferredAmount.ParsePropsToString(), Logger.RecordType.Hal);
                // NoTransactionInProgress is treated as signalled when idle, and WaitOne(0) tests
                // it without blocking. A null handle or a signalled one means no transaction is
                // running, so the amounts are dropped and only a log record is written; the caller
                // gets no error.
                if (NoTransactionInProgress == null || NoTransactionInProgress.WaitOne(0))
                {
                    Log.Write("DeviceSetDeferredAmount: Error. Deferred amount setting method is called, but there is no transaction in progress.", Logger.RecordType.Information);
                    return;
                }
                // The amounts are handed over on a pool thread so the caller does not wait;
                // exceptions from that task are not observed here.
                Task.Run(() =>
                {
                    DeferredAmounts.SetAmounts(deferredAmount);
                });
            }
            finally
            {
                // Runs on both the early return and the normal path; the pool task may still be
                // running when this is logged.
                Log.WriteTrace("FenviLin.DeviceSetDeferredAmount: " + execTime.Elapsed(),
                    Logger.RecordType.ExecTime);
                Log.Write("FenviLin.DeviceSetDeferredAmount: Finished.", Logger.RecordType.Hal);
            }
        }

        /// <summary>
        /// Drives a whole transaction and hands its outcome to replyCallback. Each non-exception
        /// exit path invokes exactly one reply: the lock timeout calls replyCallback directly, and
        /// all later paths go through the returnReply wrapper. iiasCallback and iiasFromServer are
        /// only passed on to ObtainCardIiasData.
        /// </summary>
        private void ProcessTransaction(HalTransactionData txnData, Action<DeviceTransactionReply> replyCallback, Func<string, Dictionary<string, string>> iiasCallback, bool iiasFromServer = false)
        {
            var execTime = new ExecutionTime();
            try
            {
                Log.Write("FenviLin.ProcessTransaction: Starting.", Logger.RecordType.Hal);
                Log.Write($"ProcessTransaction: New transaction. Parameters:\n{txnData}", Logger.RecordType.Information);
                Log.WriteTrace("FenviLin.ProcessTransaction: _deviceProcessTransactionLock Lock.", Logger.RecordType.Trace);
                string errorMessage;
                // Waits at most 5000 ms for the transaction lock. If another transaction still
                // holds it, the error reply goes straight to the raw callback, because returnReply
                // does not exist yet. The inner try has not started at this point, so
                // FinalizeTransaction does not run for this request.
                if (!Monitor.TryEnter(_deviceProcessTransactionLock, 5000))
                {
                    errorMessage =
                        "Cannot process a new transaction, another transaction is in the process.";
                    Log.Write($"ProcessTransaction: Error. {errorMessage}", Logger.RecordType.Error);
                    replyCallback(new DeviceTransactionReply
                    {
                        responsecode = "2",
                        response = "Error",
                        description = errorMessage,
                        approved = "E",
                        receiptstatus = "NotNeeded"
                    });
                    return;
                }
                Log.WriteTrace("FenviLin.DeviceProcessTransaction: _deviceProcessTransactionLock Locked.", Logger.RecordType.Trace);

                // Captured once so the finally block after posting reads the same
                // AllowCancelAfterPost value that was in force when the transaction began.
                TransConfig transConfig = Config.TransConfig;
                var statusUpdate = txnData.StatusUpdate;
                // Every later reply, and FinalizeTransaction in the outer finally, use this
                // wrapper instead of the raw callback.
                var returnReply = new CallbackAsTask<DeviceTransactionReply>(replyCallback);
                try
                {
                    // Prepare and validate transaction.
                    var prepareResult = PrepareAndValidate(txnData);
                    // Each step follows the same pattern: if the step is not completed, its
                    // message becomes the error reply and no later step runs.
                    if (prepareResult.IsNotCompleted)
                    {
                        FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                        return;
                    }
                    // PrepareAndValidate must run before this call, because it resets
                    // NoTransactionInProgress and confirms that DeviceApi is not null before
                    // BeginTransaction uses it.
                    prepareResult = BeginTransaction(txnData);
                    if (prepareResult.IsNotCompleted)
                    {
                        FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                        return;
                    }

                    Log.WriteTrace($"FenviLin.ProcessTransaction: TotalAmount: '{txnData.TotalAmount:F2}' Merchant Decision: '{txnData.MerchantDecision}', TransType: '{txnData.DeviceTransactionType}', CtlsTransType: '{txnData.CtlsTransactionType}'", Logger.RecordType.Trace);

                    // perform device independent transaction (void, etc.)
                    bool isTxnWithoutCardEntry;
                    DeviceTransactionReply txnReply;
                    // Decides from the transaction type whether card entry is needed. If it is
                    // not, txnReply already holds the final reply and the card steps are never
                    // reached.
                    prepareResult = PerformTransactionWithoutCardEntry(txnData, out isTxnWithoutCardEntry, out txnReply);
                    if (prepareResult.IsNotCompleted)
                    {
                        FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                        return;
                    }
                    if (isTxnWithoutCardEntry)
                    {
                        // A reply from the no-card path goes out as is, even when its responsecode
                        // reports a failure, because that step still returns Completed.
                        Finalize(statusUpdate, returnReply, txnReply);
                        return;
                    }

                    // Device preparation runs only for transactions that need a card.
                    prepareResult = PrepareDeviceForTransaction(txnData);
                    if (prepareResult.IsNotCompleted)
                    {
                        FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                        return;
                    }

                    // allow tip before tap.
                    // tip entered twice in this technology, because we don't know the card type at this point
                    // and there can be different settings in the software driver configuration for different
                    // card types in cases when forced entry mode used.
                    prepareResult = GetTip(txnData);
                    if (prepareResult.IsNotCompleted)
                    {
                        FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                        return;
                    }

                    // allow cashback before tap
                    prepareResult = GetCashback(txnData);
                    if (prepareResult.IsNotCompleted)
                    {
                        FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                        return;
                    }

                    // payment transactions from this point.
                    CardData cardData = null;
                    // The counter is decremented before each posting. With OnlinePinTryCount = 3,
                    // the postings receive 2, 1 and 0. After the third invalid PIN the counter is
                    // 0 and no retry is made, so there are three attempts in total.
                    var pinTryCount = Config.TransConfig.OnlinePinTryCount;
                    while (true)
                    {
                        cardData = AcceptCard(txnData, cardData);
                        if (cardData.Result.IsNotCompleted)
                        {
                            FinalizeWithError(statusUpdate, returnReply, cardData.Result.Message);
                            return;
                        }
                        txnData.SelectedLocale = cardData.SelectedLocale;
                        Log.Write("ProcessTransaction: Card entry successful. Card data:\n" + cardData, Logger.RecordType.Information);
                        bool qcreadyPerformed = false;
                        if (!txnData.IsCashbackEnabled)
                        {
                            prepareResult = QuickChipReadySequence(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }
                            qcreadyPerformed = true;
                        }

                        // An offline chip decline skips every confirmation, fee, tip, address and
                        // total step and goes straight to PerformTransactionSequence. With
                        // cashback enabled, this also means the quick chip ready sequence is
                        // skipped.
                        if (!cardData.IsOfflineChipDecline)
                        {
                            prepareResult = ConfirmCardPresent(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = WaitForDeferredAmounts(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = StartSurchargeTask(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = StartConvenienceFeeTask(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = ObtainCardIiasData(txnData, cardData, iiasCallback, iiasFromServer);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            // Check if tip was entered before tap.
                            prepareResult = GetTip(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            // Check if cashback was entered before tap.
                            if (txnData.IsCashbackEnabled && (prepareResult = GetCashback(txnData, cardData)).IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            // quick chip remove card, then insert card screens if was not performed earlier in case of using cashback.
                            if (!qcreadyPerformed && (prepareResult = QuickChipReadySequence(txnData, cardData)).IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = GetAddress(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = GetZip(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = ConfirmSurcharge(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            prepareResult = ConfirmConvenienceFee(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            // The last customer-facing confirmation before the card data is
                            // posted. The amounts logged below are the values left after tip,
                            // cashback and fee steps.
                            prepareResult = ConfirmTotal(txnData, cardData);
                            if (prepareResult.IsNotCompleted)
                            {
                                FinalizeWithError(statusUpdate, returnReply, prepareResult.Message);
                                return;
                            }

                            // CashbackAmount is nullable and counts as 0 when absent. Any amount
                            // equal to zero is logged as N/A instead of a currency value.
                            decimal cashbackAmount = txnData.CashbackAmount ?? 0m;
                            decimal tipAmount = txnData.TotalTip;
                            decimal surchargeAmount = txnData.TotalSurcharge;
                            decimal convFeeAmount = txnData.TotalConvFee;
                            Log.Write($"ProcessTransaction: Total: {txnData.TotalAmount:C}, Cashback: {(cashbackAmount != 0m ? cashbackAmount.ToString("C") : "N/A")}, Gratuity: {(tipAmount != 0m ? tipAmount.ToString("C") : "N/A")}, Surcharge: {(surchargeAmount != 0m ? surchargeAmount.ToString("C") : "N/A")}, Convenience fee: {(convFeeAmount != 0m ? convFeeAmount.ToString("C") : "N/A")}.", Logger.RecordType.Information);
                        }

                        int? gateId;
                        SignatureStatus signatureStatus;
                        bool isSignatureCaptured;
                        // perform transaction and capture signature.
                        try
                        {
                            // post card tap data to the server.
                            var sequenceResponse = PerformTransactionSequence(txnData, cardData, --pinTryCount);
                            if (sequenceResponse.Result.IsNotCompleted)
                            {
                                // Because && binds tighter than ||, this reads as (contactless EMV
                                // or contact EMV quick chip), combined with an InvalidPin result
                                // and the IsInvalidPinRequiresCardEntry setting. All of these must
                                // hold before a retry is allowed.
                                if ((cardData.PosEntryMode == CardEntryMode.ContactlessEmv ||
                                     cardData.PosEntryMode == CardEntryMode.ContactEmv && cardData.IsQuickChip) &&
                                    sequenceResponse.TransactionResult == TransactionResult.InvalidPin &&
                                    Config.DeviceConfig.IsInvalidPinRequiresCardEntry)
                                {
                                    if (pinTryCount > 0)
                                    {
                                        if (cardData.PosEntryMode == CardEntryMode.ContactEmv && cardData.IsQuickChip)
                                        {
                                            // For a contact quick chip card, the data is discarded
                                            // so the next pass reads the card again from the
                                            // start. Contactless data is kept and passed back to
                                            // AcceptCard.
                                            cardData = null;
                                        }
                                        // The continue leaves from inside the try, so the finally
                                        // block below still returns TransactionCancellationEnabled
                                        // on every pass.
                                        continue;
                                    }
                                }

                                // A failure here comes after posting, so the error reply asks for
                                // a receipt.
                                FinalizeWithError(statusUpdate, returnReply, sequenceResponse.Result.Message, true);
                                return;
                            }

                            txnReply = sequenceResponse.DeviceTransactionReply;
                            txnReply.receiptstatus = "Needed";
                            gateId = sequenceResponse.GateId;
                            signatureStatus = sequenceResponse.SignatureStatus;

                            // Signature capture.
                            isSignatureCaptured = signatureStatus == SignatureStatus.Needed;
                            // Below the threshold, capture is skipped even when the host asked for
                            // it. For example, with NoSignatureThreshold 25 and TotalAmount 20
                            // nothing is captured, but the reply still carries the Needed status
                            // returned by the sequence.
                            if (isSignatureCaptured && txnData.TotalAmount < txnData.NoSignatureThreshold)
                                isSignatureCaptured = false;
                            // If capture or upload fails, the reply still goes out with the status
                            // returned by CaptureAndUploadSignature. Receipt printing and the
                            // EndTransaction result are then skipped.
                            if (isSignatureCaptured && (prepareResult = CaptureAndUploadSignature(txnData, cardData, gateId, out signatureStatus)).IsNotCompleted)
                            {
                                txnReply.signaturestatus = NorlaZa.Converters.FromEnumToString(signatureStatus);
                                Finalize(statusUpdate, returnReply, txnReply);
                                return;
                            }

                            Log.Write(isSignatureCaptured ? "ProcessTransaction: Signature obtained." : "ProcessTransaction: Signature capture skipped.", Logger.RecordType.Information);
                            txnReply.signaturestatus = NorlaZa.Converters.FromEnumToString(signatureStatus);

                            // print receipt
                            if (gateId != null)
                            {
                                prepareResult = GetAndPrintReceipt(txnData, gateId.Value);
                                Log.Write("ProcessTransaction: " + (prepareResult.IsCompleted ? "Receipt printed." : $"Unable to print the receipt: {prepareResult.Message}"), Logger.RecordType.Information);
                            }
                            Log.WriteTrace("FenviLin.ProcessTransaction: OnTransactionResult.", Logger.RecordType.Trace);
                            DeviceApi.OnTransactionResult(TransactionStep.EndTransaction, prepareResult, GetDeviceErrorMessage(prepareResult.Code, txnData.SelectedLocale), txnData, null);
                            Finalize(statusUpdate, returnReply, txnReply);
                        }
                        finally
                        {
                            // When cancelling after post is not allowed, the cancellation
                            // permission is returned once posting ends, whether it succeeded or
                            // failed. Any exception thrown while releasing it is swallowed.
                            if (!transConfig.AllowCancelAfterPost)
                            {
                                try
                                {
                                    TransactionCancellationEnabled.ReleaseOne();
                                }
                                catch
                                {
                                    // ignore
                                }
                            }
                        }

                        // Leaves the loop after one full pass; only the PIN-retry continue repeats
                        // it.
                        break;
                    }
                }
                finally
                {
                    // Runs after every exit once the lock has been taken, including error returns
                    // and exceptions.
                    FinalizeTransaction(returnReply, statusUpdate);
                }
            }
            finally
            {
                Log.WriteTrace($"FenviLin.ProcessTransaction: {execTime.Elapsed()}", Logger.RecordType.Trace);
                Log.Write("FenviLin.ProcessTransaction: Finished.", Logger.RecordType.Hal);
            }
        }

        /// <summary>
        /// Gets the and print receipt.
        /// </summary>
        /// <param name="txnData">The transaction data.</param>
        /// <param name="gateId">The gate identifier.</param>
        /// <returns>Completed if all Ok.</returns>
        private ResultType GetAndPrintReceipt(HalTransactionData txnData, int gateId)
        {
            // Skipping the receipt because it was not requested or the device cannot print counts
            // as success.
            if (txnData.Receipt == ReceiptType.DoNotPrint || !Config.DeviceConfig.DeviceCanPrint) return ResultType.Completed;

            var networkParams = Config.CommConfig;

            // The receipt and signature image are fetched from the server with the comm settings.
            // A proxy is applied only when one is configured.
            var imagesApi = new Images
            {
                debug = Config.IsDebug,
                transURL = networkParams.TransUrl,
                statsURL = networkParams.StatsUrl
            };
            var proxy = networkParams.Proxy;
            if (proxy != null)
            {
                imagesApi.UsePreconfigProxy = proxy.UseDefaultProxy;
                imagesApi.Proxy = proxy.Proxy;
            }

            var requestData = txnData.Request;

            try
            {
                Log.WriteTrace("FenviLin.ProcessTransaction: GetReceipt.", Logger.RecordType.Trace);
                // Any responsecode other than "0" ends printing with Rejected and the server's
                // description.
                var receiptData = imagesApi.GetReceipt(new Images.GetReceiptRequest
                {
                    username = requestData.username,
                    password = requestData.password,
                    gateid = gateId
                }, 60);
                if (receiptData.responsecode != "0")
                {
                    return new ResultType(CommandStatusType.Rejected, receiptData.description);
                }
                var receipt = receiptData.receipttext;

                Image signature = null;
                // The signature image is requested only when the receipt text contains the marker
                // somewhere.
                if (receipt.Contains("[SIGNATURE ON FILE]"))
                {
                    Log.WriteTrace("FenviLin.ProcessTransaction: GetSignatureImage.", Logger.RecordType.Trace);
                    var signatureData = imagesApi.GetSignatureImage(new Images.GetSignatureImageRequest
                    {
                        username = requestData.username,
                        password = requestData.password,
                        gateid = gateId,
                        filetype = Config.DeviceConfig.ReceiptSignatureImageFormat,
                        width = Config.DeviceConfig.ReceiptSignatureWidth,
                        penwidth = Config.DeviceConfig.ReceiptSignaturePenSize
                    }, 60);
                    if (signatureData.responsecode != "0")
                    {
                        return new ResultType(CommandStatusType.Rejected, signatureData.description);
                    }
                    signature = signatureData.image;
                }

                // CRLF is turned into LF before splitting. Lines are then rejoined with the two
                // characters backslash and n, not a real newline, because @"\n" is verbatim. For
                // example, "A\r\nB\r\n[SIGNATURE ON FILE]\r\nC" produces the text A\nB\n, then the
                // image, then the text \nC.
                var lines = receipt.Replace("\r\n", "\n").Split('\n');
                var data = new StringBuilder();
                var content = new XElement("receipt");

                for (var i = 0; i < lines.Length; i++)
                {
                    if (i != 0)
                        data.Append(@"\n");
                    var line = lines[i];
                    // The marker must fill the whole trimmed line. If it only appears inside a
                    // longer line, the fetched image is never placed and the marker stays in the
                    // text. Each matching line gets its own copy of the image.
                    if (line.Trim() == "[SIGNATURE ON FILE]" && signature != null)
                    {
                        // Text collected before the marker is flushed into its own element so text
                        // and image keep their order on the receipt.
                        if (data.Length != 0)
                        {
                            content.Add(new XElement("text", data.ToString()));
                            data.Clear();
                        }
                        var signatureBytes = signature.ToBmpBytes();
                        var signatureBase64 = Convert.ToBase64String(signatureBytes);
                        content.Add(new XElement("image",
                            new XAttribute("name", "signature.bmp"),
                            signatureBase64));
                    }
                    else
                    {
                        data.Append(line);
                    }
                }
                signature?.Dispose();
                if (data.Length != 0)
                    content.Add(new XElement("text", data.ToString()));
                // An empty receipt gives no elements and counts as printed. The copies flag is
                // true only for PrintCustomerAndMerchantCopies.
                return content.HasElements ? DeviceApi.PrintReceipt(content.ToString(), txnData.Receipt == ReceiptType.PrintCustomerAndMerchantCopies, txnData.SelectedLocale) : ResultType.Completed;
            }
            catch (Exception e)
            {
                // Any exception from the server calls, the image conversion or the printer becomes
                // a Rejected result carrying the exception message.
                return new ResultType(CommandStatusType.Rejected, e.Message);
            }
        }

        /// <summary>
        /// Finalizes the transaction with error.
        /// </summary>
        /// <param name="statusUpdate">The status update.</param>
        /// <param name="returnReply">The return reply.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="receiptNeeded">if set to <c>true</c> [receipt needed].</param>
        private static void FinalizeWithError(CallbackAsTask<string> statusUpdate, CallbackAsTask<DeviceTransactionReply> returnReply,
            string errorMessage, bool receiptNeeded = false)
        {
            // Shows the error text on the status channel first, then sends the same error reply
            // shape as the lock-timeout path: responsecode "2" and approved "E". receiptNeeded is
            // true only for failures after posting.
            statusUpdate.Invoke(errorMessage);
            returnReply.Invoke(new DeviceTransactionReply
            {
                responsecode = "2",
                response = "Error",
                description = errorMessage,
                approved = "E",
                receiptstatus = receiptNeeded ? "Needed" : "NotNeeded"
            });
        }

        /// <summary>
        /// Finalizes with DeviceTransactionReply.
        /// </summary>
        /// <param name="statusUpdate">Status update action.</param>
        /// <param name="returnReply">Reply as DeviceTransactionReply.</param>
        /// <param name="reply">The reply.</param>
        private static void Finalize(CallbackAsTask<string> statusUpdate, CallbackAsTask<DeviceTransactionReply> returnReply, DeviceTransactionReply reply)
        {
            // Sends the reply unchanged and posts nothing to the status channel.
            returnReply.Invoke(reply);
        }


        /// <summary>
        /// Begins the transaction.
        /// </summary>
        /// <param name="txnData">The transaction data.</param>
        /// <returns>ResultType.</returns>
        private ResultType BeginTransaction(HalTransactionData txnData)
        {
            var selectedLocale = txnData.SelectedLocale;
            // perform device preparation.
            Log.WriteTrace("FenviLin.BeginTransaction: OnTransactionEvent. BeginTransaction.", Logger.RecordType.Trace);
            // On success, Completed is returned without calling OnTransactionResult.
            var prepareResult = DeviceApi.OnTransactionEvent(TransactionStep.BeginTransaction, txnData);
            if (prepareResult.IsCompleted) return ResultType.Completed;
            Log.Write($"BeginTransaction: Error. Preparing device for the transaction has failed. {prepareResult}", Logger.RecordType.Error);
            // On failure, whatever OnTransactionResult returns is passed back, so
            // ProcessTransaction stops only if that result is not completed.
            return DeviceApi.OnTransactionResult(TransactionStep.PrepareTransaction, prepareResult, GetDeviceErrorMessage(prepareResult.Code, selectedLocale), txnData);
        }

        /// <summary>
        /// Prepares the and validate.
        /// </summary>
        /// <param name="txnData">The transaction data.</param>
        /// <returns>The prepare and validate.</returns>
        private ResultType PrepareAndValidate(HalTransactionData txnData)
        {
            // Marks a transaction as running before any check, so DeviceSetDeferredAmount accepts
            // amounts from here on even if validation then fails.
            NoTransactionInProgress.Reset();
            FinalizeFormProcessIfRunning();

            // validate if device is initialized.
            if (DeviceApi == null)
            {
                Log.Write("PrepareAndValidate: Error. The device is not connected.", Logger.RecordType.Error);
                return new ResultType
                {
                    Code = CommandStatusType.Rejected,
                    Message = "The device is not connected"
                };
            }

            // check if encryption is required but device is not encrypted.
            if (txnData.IsEncryptionRequired && !Config.DeviceConfig.IsDeviceEncrypted)
            {
                Log.Write("PrepareAndValidate: Error. The device has encryption disabled. " +
                                "The encryption is required", Logger.RecordType.Error);
                return new ResultType
                {
                    Code = CommandStatusType.Rejected,
                    Message = "The device has encryption disabled. " +
                              "The encryption is required"
                };
            }
            return ResultType.Completed;
        }

        /// <summary>
        /// Performs the transaction without card entry.
        /// </summary>
        /// <param name="txnData">The transaction data.</param>
        /// <param name="isTxnWithoutCardEntry">if set to <c>true</c> [is TXN without card entry].</param>
        /// <param name="txnReply">The TXN reply.</param>
        /// <returns>ResultType.</returns>
        private ResultType PerformTransactionWithoutCardEntry(HalTransactionData txnData, out bool isTxnWithoutCardEntry, out DeviceTransactionReply txnReply)
        {
            // The card path is kept for anything other than these cases: void or reversal without
            // IsVoidNeedCardEntry, force, offlineforce and gettxn. For example, "sale" needs a
            // card, "void" does not unless its flag is set, and "gettxn" never does. The
            // comparisons are case-sensitive.
            if ((txnData.TransactionType != "void" && txnData.TransactionType != "reversal" || txnData.IsVoidNeedCardEntry)
                && txnData.TransactionType != "force" && txnData.TransactionType != "offlineforce"
                && txnData.TransactionType != "gettxn")
            {
                isTxnWithoutCardEntry = false;
                txnReply = null;
                return ResultType.Completed;
            }

            isTxnWithoutCardEntry = true;
            var selectedLocale = txnData.SelectedLocale;
            var allowCancelAfterPost = Config.TransConfig.AllowCancelAfterPost;
            var statusUpdate = txnData.StatusUpdate;
            // Takes the cancellation permission without waiting. If it is unavailable, a
            // cancellation is under way, and the method returns before the try, so nothing is
            // released.
            if (!allowCancelAfterPost && !TransactionCancellationEnabled.WaitOne(0))
            {
                Log.Write("PerformTransactionWithoutCardEntry: Error. Transaction cancellation in progress.", Logger.RecordType.Error);
                txnReply = null;
                return new ResultType
                {
                    Code = CommandStatusType.CancelledByAttendant,
                    Message = selectedLocale.PosTransactionCancelledByAttendant
                };
            }
            try
            {
                // no card entry transaction (void)
                if (!allowCancelAfterPost)
                    Log.WriteTrace("FenviLin.PerformTransactionWithoutCardEntry: Locked _disableTransactionCancelLock during cancellation.", Logger.RecordType.Trace);
                // Every no-card type except gettxn is posted. gettxn looks up the stored
                // transaction by gate id instead.
                if (txnData.TransactionType != "gettxn")
                {
                    txnReply = SubmitWithoutCardEntry(txnData);
                }
                else
                {
                    var reply = GetTransactionData(txnData, txnData.Request.gateid, selectedLocale);
                    // The transaction record is copied field by field through a dictionary round
                    // trip. The four status fields of the lookup reply then overwrite whatever the
                    // record held.
                    txnReply = (DeviceTransactionReply) Converters.FromDictionaryToObject(Converters.FromObjectToDictionary(reply.transaction),
                        new DeviceTransactionReply());
                    txnReply.response = reply.response;
                    txnReply.responsecode = reply.responsecode;
                    txnReply.description = reply.description;
                    txnReply.responseurl = reply.responseurl;
                }
                // For example, "void" becomes "Void" and "offlineforce" becomes "Offlineforce".
                var txnName = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(txnData.TransactionType);
                // A responsecode other than "0" is logged but still returns Completed, so the
                // failure reaches the caller inside the reply and not as a pipeline error.
                if (txnReply.responsecode == "0")
                    Log.Write($"PerformTransactionWithoutCardEntry: {txnName} of the payment '{txnData.Request.gateid}' is successful.", Logger.RecordType.Information);
                else
                    Log.Write($"PerformTransactionWithoutCardEntry: Error. {txnName} of the payment '{txnData.Request.gateid}' failed. Error: {txnReply.description}", Logger.RecordType.Error);
                statusUpdate.Invoke(txnReply.response);
                return ResultType.Completed;
            }
            catch (Exception e)
            {
                // An exception that is not an ErrorException is replaced by a generic localized
                // error. Only its Description reaches the result.
                var exception = e as ErrorException ?? new ErrorException("2", "Error",
                                    selectedLocale.PosTransactionError, CommandStatusType.Rejected, selectedLocale.TransactionError, "E");
                Log.Write("PerformTransactionWithoutCardEntry: Error. Transaction posting have " +
                                "failed with an exception: " + exception.Description, Logger.RecordType.Error);
                txnReply = null;
                return new ResultType()
                {
                    Code = CommandStatusType.Rejected,
                    Message = exception.Description
                };
            }
            finally
            {
                if (!allowCancelAfterPost)
                {
                    Log.WriteTrace("FenviLin.PerformTransactionWithoutCardEntry: Unlocked _disableTransactionCancelLock.", Logger.RecordType.Trace);
                    TransactionCancellationEnabled.ReleaseOne();
                }
            }
        }

        /// <summary>
        /// Prepares the device for transaction.
        /// </summary>
        /// <param name="txnData">The transaction data.</param>
        /// <returns>ResultType.</returns>
        private ResultType PrepareDeviceForTransaction(HalTransactionData txnData)
        {
            var selectedLocale = txnData.SelectedLocale;
            // prepare the transaction
            txnData.StatusUpdate.Invoke(selectedLocale.PosStartingTransaction);
            Log.WriteTrace("FenviLin.PrepareDeviceForTransaction: OnTransactionEvent. PrepareTransaction.", Logger.RecordType.Trace);
            var prepareResult = DeviceApi.OnTransactionEvent(TransactionStep.PrepareTransaction, txnData);
            if (prepareResult.IsCompleted) return ResultType.Completed;
            Log.Write($"PrepareDeviceForTransaction: Error. Preparing device for the transaction has failed. {prepareResult}", Logger.RecordType.Error);
            // On failure, OnTransactionResult decides what is returned, so the pipeline stops only
            // if that result is not completed.
            return DeviceApi.OnTransactionResult(TransactionStep.PrepareTransaction, prepareResult, GetDeviceErrorMessage(prepareResult.Code, selectedLocale), txnData);
        }

        /// <summary>
        /// Gets the tip.
        /// </summary>
        /// <param name="txnData">The transaction data.</param>
        /// <param name="cardData">The card data.</param>
        /// <returns>ResultType.</returns>
        private ResultType GetTip(HalTransactionData txnData, CardData cardData = null)
        {
            // Called once before tap with no card and once after tap with the card data. A prompt
            // appears only when the call matches the TipBeforeCardEntry setting, and the after-tap
            // call never prompts for a contactless card. For example, with TipBeforeCardEntry
            // false and a contactless card, both calls skip and no tip is asked at all.
            var isBeforeTap = cardData == null;
            var isTipBeforeCardEntry = Config.ProcessorConfig.TipBeforeCardEntry;
            if (txnData.IsAskForTip && (isBeforeTap && isTipBeforeCardEntry || !isBeforeTap && !isTipBeforeCardEntry) &&
                (isBeforeTap || !cardData.PosEntryMode.IsContactless()))
            {
                var selectedLocale = txnData.SelectedLocale;
                var statusUpdate = txnData.StatusUpdate;
                statusUpdate.Invoke(selectedLocale.PosTipEntry);
                Log.WriteTrace("FenviLin.GetTip: OnTransactionEvent. GetTipBegin.", Logger.RecordType.Trace);
                // Errors are reported under GetTipBegin when the prompt could not start, and under
                // GetTipEnd when entry or the total update failed.
                var prepareResult = DeviceApi.OnTransactionEvent(TransactionStep.GetTipBegin, txnData, cardData);
                if (prepareResult.IsNotCompleted)
                {
                    Log.Write($"GetTip: Error. Tip entry has failed. {prepareResult}", Logger.RecordType.Error);
                    Log.WriteTrace("FenviLin.GetTip: OnTransactionResult. GetTip.", Logger.RecordType.Trace);
                    return DeviceApi.OnTransactionResult(TransactionStep.GetTipBegin, prepareResult,
                        GetDeviceErrorMessage(prepareResult.Code, selectedLocale), txnData);
                }
                Log.WriteTrace("FenviLin.GetTip: GetTip.", Logger.RecordType.Trace);
                var tipData = DeviceApi.GetTip(txnData, null);
                prepareResult = tipData.Result;
                if (prepareResult.IsNotCompleted)
                {
                    Log.Write($"GetTip: Error. Tip entry failed. {prepareResult}", Logger.RecordType.Error);
                    Log.WriteTrace("FenviLin.GetTip: OnTransactionResult. GetTip.", Logger.RecordType.Trace);
                    return DeviceApi.OnTransactionResult(TransactionStep.GetTipEnd, prepareResult,
                        GetDeviceErrorMessage(prepareResult.Code, selectedLocale), txnData);
                }

                var amount = tipData.Amount;
                // A zero tip leaves CustomerTipAmount as it was and skips the total update.
                if (amount == 0m)
                {
                    Log.Write($"GetTip: Entered tip is: $0.00.", Logger.RecordType.Information);
                    return ResultType.Completed;
                }
                // customer entered tip.
                txnData.CustomerTipAmount = amount;
                Log.WriteTrace("FenviLin.GetTip: ProcessUpdatedTotal. GetTip.", Logger.RecordType.Trace);
                // A non-zero tip is stored first so the total update sees the new amount.
                prepareResult = DeviceApi.OnUpdatedTotal(TransactionStep.GetTipEnd, txnData, cardData);
                if (prepareResult.IsNotCompleted)
                {
                    Log.Write($"GetTip: Error. Tip entry failed. {prepareResult}", Logger.RecordType.Error);
                    Log.WriteTrace("FenviLin.GetTip: OnTransactionResult. GetTip.", Logger.RecordType.Trace);
                    return DeviceApi.OnTransactionResult(TransactionStep.GetTipEnd, prepareResult,
                        GetDeviceErrorMessage(prepareResult.Code, selectedLocale), txnData);
                }
                Log.Write($"GetTip: Entered tip is: {amount:C}", Logger.RecordType.Information);
            }
            else Log.Write(isBeforeTap ? "GetTip: Tip before card entry skipped." : "GetTip: Tip after card entry skipped.", Logger.RecordType.Information);
            return ResultType.Completed;
        }
    }
}
