/*
 * Partial device-class code covering several steps of a card transaction: validating health-card
 * amounts returned by a POS callback, building the amount breakdown shown for confirmation,
 * capturing a signature on the device and uploading it, and reporting the final status before
 * returning the screen to its welcome display. DeviceTransactionCancel runs alongside a
 * transaction. It takes two locks, clears deferred FSA amounts, starts the device cancel sequence
 * and waits on NoTransactionInProgress before ending the sequence and showing the cancelled
 * message. The nested Configuration part answers card-type, cashback, common-debit and brand
 * questions by prefix-matching AIDs and RIDs against lists loaded from devdatalists.json.
 */
using PrilaRo.DeviceFramework.CommonTypes;
using PrilaRo.DeviceApi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrilaRo
{
    namespace FenviLin
    {
        /// <summary>
        /// Inherits ITaldeToDevice from the TaldeTo dlls to implement the Ixdara HAL.
        /// </summary>
        public partial class FenviLin : NorlaZa.ITaldeToDevice, IDisposable
        {
            /// <summary>
            /// Returns the health amount, sales tax and the leftover callback pairs for a
            /// health-card transaction, or throws ErrorException when the callback fails or its
            /// amounts are inconsistent. When the server has already judged the card and says it is
            /// not a health card, an empty IiasAmountsData is returned and the callback is never
            /// invoked.
            /// </summary>
            private IiasAmountsData GetIiasAmounts(
                TransactionData txnData,
                AcceptCardData cardData,
                Locale locale,
                Func<string, Dictionary<string, string>> iiasCallback,
                bool iiasFromServer)
            {
                // With iiasFromServer false the health-card check is skipped entirely, and the
                // callback is always consulted.
                if (iiasFromServer)
                {
                    if (!IsHealthCard(txnData, cardData, locale))
                    {
                        Log.Write("GetIiasAmounts: IIAS server indicates that it is NOT a Health Card.");
                        return new IiasAmountsData();
                    }

                    Log.Write("GetIiasAmounts: IIAS server indicates that it is a Health Card.");
                }

                Dictionary<string, string> iias;

                // Invoke the POS callback.
                try
                {
                    // Only the first six PAN digits are passed to the callback. A PAN shorter than
                    // six characters makes Substring throw inside this try, so it surfaces as the
                    // same rejected ErrorException as a callback failure.
                    var pan = cardData.PAN.Substring(0, 6);
                    iias = iiasCallback(pan);
                }
                catch (Exception ex)
                {
                    throw new ErrorException("2", "Error", "Unable to obtain health card amounts from the callback provided by POS. " + ex.Message, CommandStatusType.Rejected, locale.TransactionError);
                }

                // Collects every pair except Amount and SalesTax, so the itemized health fields
                // and any unknown keys are carried forward into the result.
                var remainingIias = new List<KeyValuePair<string, string>>();
                // Each amount stays null unless its key appears. The checks below treat null as
                // absent: zero in the itemized sum, and no comparison for sales tax.
                decimal? iiasAmtHealth = null;
                decimal? iiasAmount = null;
                decimal? iiasSalesTax = null;
                decimal? iiasAmtPrescr = null;
                decimal? iiasAmtVision = null;
                decimal? iiasAmtDental = null;
                decimal? iiasAmtClinic = null;

                // Parse well known IIAS parameters.
                foreach (var kvp in iias)
                {
                    // Shared TryParse target. A duplicate key, such as the same name in two
                    // casings, overwrites the earlier value for that field.
                    decimal d;

                    // The keys are matched without regard to case, but the culture-sensitive
                    // ToUpper means the matching depends on the current culture. Each amount uses
                    // decimal.TryParse with the invariant culture, and any value that cannot be
                    // parsed rejects the whole transaction.
                    switch (kvp.Key.ToUpper())
                    {
                        case "AMTHEALTH4S":
                            if (!decimal.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                throw new ErrorException(
                                    "2", "Error",
                                    $"Invalid amount '{kvp.Value}' provided in the IIAS response parameter AmtHealth4S.",
                                    CommandStatusType.Rejected, locale.TransactionError);
                            }
                            iiasAmtHealth = d;
                            remainingIias.Add(kvp);
                            break;

                        // Amount is consumed here and deliberately not added to remainingIias. It
                        // takes precedence over AmtHealth4S below.
                        case "AMOUNT":
                            if (!decimal.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                throw new ErrorException(
                                    "2", "Error",
                                    $"Invalid amount '{kvp.Value}' provided in the IIAS response parameter Amount.",
                                    CommandStatusType.Rejected, locale.TransactionError);
                            }
                            iiasAmount = d;
                            break;

                        // SalesTax is also kept out of remainingIias and is returned separately in
                        // the result.
                        case "SALESTAX":
                            if (!decimal.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                throw new ErrorException(
                                    "2", "Error",
                                    $"Invalid amount '{kvp.Value}' provided in the IIAS response parameter SalesTax.",
                                    CommandStatusType.Rejected, locale.TransactionError);
                            }
                            iiasSalesTax = d;
                            break;

                        case "AMTPRESCR4U":
                            if (!decimal.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                throw new ErrorException(
                                    "2", "Error",
                                    $"Invalid amount '{kvp.Value}' provided in the IIAS response parameter AmtPrescr4U.",
                                    CommandStatusType.Rejected, locale.TransactionError);
                            }
                            iiasAmtPrescr = d;
                            remainingIias.Add(kvp);
                            break;

                        case "AMTVISION4V":
                            if (!decimal.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                throw new ErrorException(
                                    "2", "Error",
                                    $"Invalid amount '{kvp.Value}' provided in the IIAS response parameter AmtVision4V.",
                                    CommandStatusType.Rejected, locale.TransactionError);
                            }
                            iiasAmtVision = d;
                            remainingIias.Add(kvp);
                            break;

                        case "AMTDENTAL4X":
                            if (!decimal.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                throw new ErrorException(
                                    "2", "Error",
                                    $"Invalid amount '{kvp.Value}' provided in the IIAS response parameter AmtDental4X.",
                                    CommandStatusType.Rejected, locale.TransactionError);
                            }
                            iiasAmtDental = d;
                            remainingIias.Add(kvp);
                            break;

                        case "AMTCLINIC4W":
                            if (!decimal.TryParse(kvp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                throw new ErrorException(
                                    "2", "Error",
                                    $"Invalid amount '{kvp.Value}' provided in the IIAS response parameter AmtClinic4W.",
                                    CommandStatusType.Rejected, locale.TransactionError);
                            }
                            iiasAmtClinic = d;
                            remainingIias.Add(kvp);
                            break;

                        // Unrecognized keys pass through untouched, value unparsed, for the caller
                        // to use.
                        default:
                            remainingIias.Add(kvp);
                            break;
                    }
                }

                // Precedence is Amount, then AmtHealth4S, then the request amount. For example,
                // Amount "12.50" with AmtHealth4S "10.00" gives 12.50, and with neither key
                // present the transaction's RequestAmount is used.
                var parsedAmtHealth = iiasAmount ?? iiasAmtHealth ?? txnData.RequestAmount;
                // A zero health amount is refused for every transaction type except "load", where
                // zero passes through.
                if (parsedAmtHealth == 0.00M && txnData.TransactionType != "load")
                {
                    throw new ErrorException(
                        "2", "Error",
                        "Invalid FSA card usage.",
                        CommandStatusType.InvalidRequest, locale.TransactionError);
                }

                // Sums the four itemized categories, with missing ones counted as zero.
                // Prescription 5.00 plus vision 3.00 gives 8.00, which passes against a 10.00
                // total, whereas a 12.00 sum would throw.
                var iiasHealthTotal = (iiasAmtPrescr ?? 0.00M) + (iiasAmtVision ?? 0.00M) + (iiasAmtDental ?? 0.00M) + (iiasAmtClinic ?? 0.00M);
                if (parsedAmtHealth < iiasHealthTotal)
                {
                    throw new ErrorException(
                        "2", "Error",
                        "Invalid FSA card usage, itemized sum is greater than the total.",
                        CommandStatusType.InvalidRequest, locale.TransactionError);
                }

                // A lifted nullable comparison is used here, so a missing SalesTax (null) compares
                // false and never throws. Only a tax strictly above the health amount is rejected.
                if (iiasSalesTax > parsedAmtHealth)
                {
                    throw new ErrorException(
                        "2", "Error",
                        "Sales tax is greater than the sales.",
                        CommandStatusType.InvalidRequest, locale.TransactionError);
                }

                return new IiasAmountsData(parsedAmtHealth, iiasSalesTax, remainingIias);
            }

            /// <summary>
            /// Maps an internal transaction-type code to the label shown on the confirmation list.
            /// Paired codes share a label, for example "void" and "reversal" both become
            /// "Reversal".
            /// </summary>
            private static string GetTransactionTypeName(string transactionType)
            {
                switch (transactionType)
                {
                    case "sale":
                    case "offline":
                        return "Sale";
                    case "auth":
                    case "offlineauth":
                        return "Authorization";
                    case "void":
                    case "reversal":
                        return "Reversal";
                    case "credit":
                        return "Refund";
                    case "force":
                        return "Force";
                    // An unlisted code is title-cased with invariant culture rules, so "balance"
                    // becomes "Balance". A null code reaches this branch, and ToTitleCase throws
                    // on null.
                    default:
                        // Capitalize the first letter.
                        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(transactionType);
                }
            }

            /// <summary>
            /// Produces the itemized lines for a total-confirmation screen. The list is empty when
            /// there is no tip, surcharge or cashback, so callers can treat an empty result as "no
            /// breakdown needed".
            /// </summary>
            private static List<KeyValuePair<string, decimal>> BuildItemizedTotalConfirmList(
                TransactionData txnData)
            {
                var amts = new List<KeyValuePair<string, decimal>>();

                // Customer-entered tip and request tip are merged into one line. The same happens
                // for request and server surcharge on the next line.
                var tip = (txnData.CustomerTipAmount ?? 0.00M) + (txnData.RequestTipAmount ?? 0.00M);
                var surcharge = (txnData.RequestSurchargeAmount ?? 0.00M) + (txnData.ServerSurchargeAmount ?? 0.00M);
                var cashback = (txnData.CashbackAmount ?? 0.00M);

                if (tip != 0.00M || surcharge != 0.00M || cashback != 0.00M)
                {
                    // The base line uses SaleAmount under the type label and always comes first,
                    // followed by cashback, tip and surcharge in that order. For example, a sale
                    // of 20.00 with a 3.00 tip yields [("Sale", 20.00), ("Tip", 3.00)].
                    amts.Add(new KeyValuePair<string, decimal>(GetTransactionTypeName(txnData.TransactionType), txnData.SaleAmount));
                    if (cashback != 0.00M)
                    {
                        amts.Add(new KeyValuePair<string, decimal>("Cashback", cashback));
                    }
                    if (tip != 0.00M)
                    {
                        amts.Add(new KeyValuePair<string, decimal>("Tip", tip));
                    }
                    if (surcharge != 0.00M)
                    {
                        amts.Add(new KeyValuePair<string, decimal>("Surcharge", surcharge));
                    }
                }

                return amts;
            }

            /// <summary>
            /// Signature capture is form-based only. Every failure path (capture not completed, no
            /// gate id, upload response code other than "0") returns PosDoesNotSupportEmv, and only
            /// a successful upload returns UploadedSignatureSuccessfully.
            /// </summary>
            private NorlaZa.SignatureStatus CaptureAndUploadSignature(
                NorlaZa.DeviceTransactionRequest req,
                int? gateId,
                Locale locale,
                CallbackAsTask<string> statusUpdate)
            {
                // The POS is told that signature entry has started before the device prompt
                // appears.
                statusUpdate(locale.PosSignatureEntry);

                Tuple<ResultType, byte[]> response;

                if (Config.PreferForms)
                {
                    bool isCanceled;

                    // The customer cannot skip signing: each Cancelled result shows the
                    // SignatureRequired message and prompts again. The loop ends only on a result
                    // other than Cancelled, such as success, timeout or error.
                    do
                    {
                        response = IxdaraApi.GetSignature(Config.SignatureBox, Config.SignatureBeginTimeout, Config.AfterSignatureTimeout, true, Config.SignatureLittleEndian, Config.SignatureFormat, locale.FormSignature, Config.SignatureResolution);
                        isCanceled = response.Item1.Code == CommandStatusType.Cancelled;
                        if (isCanceled)
                        {
                            IxdaraApi.DisplayMessages(locale.SignatureRequired, locale, Config.DelayAfterShowingTxnStatus, Config.DeviceModel.StartsWith("VX"));
                        }
                    } while (isCanceled);
                }
                else
                {
                    // With forms disabled the device is never asked for a signature. A synthetic
                    // InvalidRequest result, with no image, is built and then goes through the
                    // same checks below.
                    response = new Tuple<ResultType, byte[]>(new ResultType { Code = CommandStatusType.InvalidRequest, Message = "The signature capture can be done only using forms, but the forms is disabled" }, null);
                }

                if (response.Item1.IsNotCompleted)
                {
                    return NorlaZa.SignatureStatus.PosDoesNotSupportEmv;
                }

                // Without a gate id the upload request cannot be addressed, so a captured
                // signature is discarded here.
                if (!gateId.HasValue)
                {
                    return NorlaZa.SignatureStatus.PosDoesNotSupportEmv;
                }

                // Upload client configured with the same debug flag and server URLs as the rest of
                // the configuration.
                var resp = new TaldeTo.Images
                {
                    debug = Config.IsDebug,
                    transURL = Config.TransUrl,
                    statsURL = Config.StatsUrl
                };

                // Proxy settings are applied only when configured. Otherwise the client's own
                // defaults stay in place.
                if (Config.Proxy != null)
                {
                    resp.UsePreconfigProxy = Config.Proxy.UseDefaultProxy;
                    resp.Proxy = Config.Proxy.Proxy;
                }

                // The image bytes from the device are sent as an ASCII string with file type "2"
                // and a timeout argument of 60, using the merchant credentials from the original
                // request.
                var uploadResponse = resp.UploadSignature(new TaldeTo.Images.UploadSignatureRequest
                {
                    username = req.username,
                    password = req.password,
                    siteid = req.siteid,
                    gateid = gateId.Value,
                    filetype = "2",
                    imagedata = Encoding.ASCII.GetString(response.Item2),
                }, 60);

                if (uploadResponse.responsecode != "0")
                {
                    return NorlaZa.SignatureStatus.PosDoesNotSupportEmv;
                }

                return NorlaZa.SignatureStatus.UploadedSignatureSuccessfully;
            }

            /// <summary>
            /// Delivers the final reply to the POS, then returns the device screen to idle. The
            /// order matters: the reply and status are sent before the display work, so a slow or
            /// failing display cannot hold back the result.
            /// </summary>
            private void ReturnTransactionStatus(
                NorlaZa.DeviceTransactionReply response,
                string message,
                int delay,
                CallbackAsTask<NorlaZa.DeviceTransactionReply> returnReply,
                CallbackAsTask<string> statusUpdate,
                bool showTxnStatus = true)
            {

                // Either callback may be null, in which case that notification is simply skipped.
                if (returnReply != null)
                {
                    returnReply(response);
                }

                if (statusUpdate != null)
                {
                    statusUpdate(response.response);
                }

                // Any display failure is reported afterwards as a second status update, with the
                // failure text appended to the reply's response string.
                var result = ShowTransactionStatusAndWelcome(message, delay, showTxnStatus);
                if (result.IsNotCompleted && statusUpdate != null)
                {
                    statusUpdate(response.response + " " + result.Message);
                }
            }

            /// <summary>
            /// Two display phases, optional transaction status then welcome screen. Errors are
            /// converted into a ResultType rather than thrown, and a failure in the status phase
            /// returns early, so the welcome screen is not shown. The default locale is used
            /// regardless of the transaction's locale.
            /// </summary>
            private ResultType ShowTransactionStatusAndWelcome(string message, int delay, bool showTxnStatus = true)
            {
                Locale locale = Locale.Default();
                ResultType result;

                // Display the transaction status message.
                if (showTxnStatus)
                {
                    try
                    {
                        result = IxdaraApi.DisplayMessages(message, locale, delay, Config.DeviceModel.StartsWith("VX"));
                    }
                    catch (Exception ex)
                    {
                        // An ErrorException keeps its own result code and description. Any other
                        // exception is reported as InternalFailure with its message.
                        return ex is ErrorException exts
                            ? new ResultType { Code = exts.ResultCode, Message = "Failed to display transaction status. " + exts.Description }
                            : new ResultType { Code = CommandStatusType.InternalFailure, Message = "Failed to display transaction status. " + ex.Message };
                    }

                    if (result.IsNotCompleted)
                        return new ResultType { Code = result.Code, Message = "Failed to display transaction status. " + result.Message };
                }


                // Display the welcome message.
                try
                {
                    if (!Config.PreferForms)
                    {
                        // The text-message welcome is shown with delay -1 and the final argument
                        // fixed to true, unlike the status message, which passes a flag derived
                        // from whether the model starts with "VX".
                        result = IxdaraApi.DisplayMessages(locale.Welcome, locale, -1, true);
                    }
                    else
                    {
                        // The welcome text is split on newlines for the form's two caption
                        // controls, "1" and "2". A third or later line is not displayed, and
                        // single-line text sets only control "1".
                        var  str = locale.Welcome.Split(new char[1] { '\n' });
                        // The form call is asynchronous and is awaited synchronously via Result,
                        // so this method blocks until the form is shown.
                        result = IxdaraApi.DisplayForm(
                            locale.FormWelcome, true, FormResponseType.None,
                            str.Length > 1 ? new[] {
                                new PrilaRoApi.FormProperty("1", str[0], PrilaRoApi. FormControlAction.SetPropValue, PrilaRoApi.  FormPropertyName.CAPTION),
                                new PrilaRoApi.FormProperty("2", str[1], PrilaRoApi. FormControlAction.SetPropValue, PrilaRoApi.  FormPropertyName.CAPTION)
                            } : new[] {
                        new PrilaRoApi.FormProperty("1", str[0], PrilaRoApi. FormControlAction.SetPropValue, PrilaRoApi.  FormPropertyName.CAPTION)
                    }).Result;
                    }
                }
                catch (Exception ex)
                {
                    return ex is ErrorException exts
                        ? new ResultType { Code = exts.ResultCode, Message = "Failed to display welcome screen. " + exts.Description }
                        : new ResultType { Code = CommandStatusType.InternalFailure, Message = "Failed to display welcome screen. " + ex.Message };
                }

                if (!result.IsCompleted)
                    return new ResultType { Code = result.Code, Message = "Failed to display welcome screen. " + result.Message };

                return result;
            }

            /// <summary>
            /// Call to cancel an in-progress transactions.
            /// </summary>
            /// <returns>DeviceTransactionCancelReply object</returns>
            public NorlaZa.DeviceTransactionCancelReply DeviceTransactionCancel()
            {
                // Lock order is _deviceTransactionCancelLock, then _disableTransactionCancelLock.
                // Both use non-blocking TryEnter, so a concurrent or disallowed cancel gets an
                // immediate error reply instead of waiting.
                var executionTime = new ExecutionTime();

                if (!Monitor.TryEnter(_deviceTransactionCancelLock))
                {
                    string message = "Cannot cancel, another cancel request is been processed.";
                    Log.Write("DeviceTransactionCancel: Locking _deviceTransactionCancelLock failed. " + message);
                    return new NorlaZa.DeviceTransactionCancelReply { responsecode = "2", response = "Error", description = message };
                }

                // If the second lock is unavailable, the first is released here before returning,
                // because the finally block below only covers paths after both locks are held.
                if (!Monitor.TryEnter(_disableTransactionCancelLock))
                {
                    Monitor.Exit(_deviceTransactionCancelLock);
                    string message = "Cancellation is not allowed at the moment.";
                    Log.Write("DeviceTransactionCancel: Locking _disableTransactionCancelLock failed. " + message);
                    return new NorlaZa.DeviceTransactionCancelReply { responsecode = "2", response = "Error", description = message };
                }

                try
                {
                    // Checked after both locks are taken, so this early return still passes
                    // through the finally block that releases them.
                    if (IxdaraApi == null)
                    {
                        string message = "Cannot cancel transaction, the device is not connected.";
                        Log.Write("FenviLin.DeviceTransactionCancel: " + message);
                        return new NorlaZa.DeviceTransactionCancelReply { response = "Error", responsecode = "2", description = message };
                    }

                    // Clear up the deferred amounts data from a FSA transaction, in case if any exists.
                    DeferredAmounts.Reset();

                    // If there is a cancel sequence, start it.
                    ResultType cancelResult = IxdaraApi.CancelBegin();

                    // Rejected is read as the device not supporting cancellation, and the
                    // transaction is left running.
                    if (cancelResult.Code == CommandStatusType.Rejected)
                    {
                        // The device returned error that means cancellation is not supported.
                        Log.Write("FenviLin.DeviceTransactionCancel: Cancellation sequence returned Rejected code - cancellation is not supported. " + cancelResult.ToString());
                        return new NorlaZa.DeviceTransactionCancelReply { response = "Error", responsecode = "2", description = cancelResult.Message };
                    }

                    // InternalFailure is treated as "cancel not started". The configured delay
                    // gives the in-flight device operation time to end on its own before the wait
                    // below.
                    if (cancelResult.Code == CommandStatusType.InternalFailure)
                    {
                        // It seems the device did not start cancellation process, so wait a bit so the previous unfinished operation had chance to terminate.
                        using (Task delay = Task.Delay(Config.CancellationFailureDelay))
                        {
                            delay.Wait();
                        }
                    }

                    // Wait till the signature pad stops reading and the transaction method returns.
                    bool waitResult = NoTransactionInProgress.WaitOne(Config.CancellationTxnWaitTimeout);

                    // When the transaction method does not signal NoTransactionInProgress within
                    // the timeout, cancellation is reported as failed. The finally block still
                    // ends the cancel sequence and releases the locks.
                    if (!waitResult)
                    {
                        Log.Write("FenviLin.DeviceTransactionCancel: Timeout occured while waiting for the transaction method to finish and return. Cancellation failed.");
                        return new NorlaZa.DeviceTransactionCancelReply { responsecode = "2", response = "Error", description = "Transaction cancellation error." };
                    }

                    // The cancel sequence is ended before the cancelled message and welcome screen
                    // are drawn. The finally block calls CancelEnd again whenever the device
                    // object exists, covering every exit after the locks are taken.
                    IxdaraApi.CancelEnd();

                    // The display result is ignored, so a failure to show the message does not
                    // change the successful cancel reply.
                    ShowTransactionStatusAndWelcome(Locale.Default().TransactionCancelled, Config.DelayAfterShowingTxnStatus);

                    // Finished cancelling successfully.
                    return new NorlaZa.DeviceTransactionCancelReply { responsecode = "0", response = "Success", description = "Transaction cancelled." };
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the device calls above, becomes an error
                    // reply with the exception message, so this method does not throw to the POS.
                    return new NorlaZa.DeviceTransactionCancelReply { responsecode = "2", response = "Error", description = "Cancelling transaction failed. " + ex.Message };
                }
                finally
                {
                    if (IxdaraApi != null)
                    {
                        IxdaraApi.CancelEnd();
                    }
                    // Released in reverse order of acquisition.
                    Monitor.Exit(_disableTransactionCancelLock);
                    Monitor.Exit(_deviceTransactionCancelLock);
                }
            }

            internal partial class Configuration : IDisposable, IBisyncProtocolConfig, IIxdaraApiConfig
            {
                public const string DeviceMake = "Ixdara";

                /// <summary>
                /// True if debug is enabled or false if debug is disabled.
                /// </summary>
                public bool IsDebug { get; private set; }

                /// <summary>
                /// Root Logger to be used throughout this solution.
                /// </summary>
                public Logger Log { get; private set; }

                /// <summary>
                /// The base url for the server to submit transaction data to.
                /// </summary>
                public string TransUrl { get; private set; }

                /// <summary>
                /// The base url for the server to submit statistics to.
                /// </summary>
                public string StatsUrl { get; private set; }

                /// <summary>
                /// Unlike the other settings, this can be assigned from outside. When null,
                /// signature uploads run with no proxy settings applied.
                /// </summary>
                public ProxySettings Proxy { get; set; }

                /// <summary>
                /// Access to the Ini file.
                /// </summary>
                private IniConfig Ini { get; set; }

                /// <summary>
                /// The time to wait for the customer to enter their card.
                /// </summary>
                public int CardEntryTimeout { get; private set; }

                /// <summary>
                /// Time to wait for send transaction.
                /// </summary>
                public int SendTransactionTimeout { get; private set; }

                /// <summary>
                /// Time to wait for send transaction completion.
                /// </summary>
                public int SendTransactionCompletionTimeout { get; private set; }

                #region Data from devdatalists.json

                /// <summary>
                /// List Of EMV Applications
                /// </summary>
                private NorlaZa.DeviceDataLists DevDataLists { get; set; }

                /// <summary>
                /// Gets CardType by AID using master list
                /// </summary>
                public CardType GetCardTypeByAID(string aid)
                {
                    // Undefined is returned only when the data lists are missing or contain
                    // neither a dual nor a debit list. An AID that matches no prefix otherwise
                    // counts as Credit.
                    if (DevDataLists == null || (DevDataLists.DualAID == null && DevDataLists.DebitAID == null))
                        return CardType.Undefined;
                    // Dual is checked before Debit, so an AID matching prefixes in both lists is
                    // Dual. Matching is a case-insensitive prefix test: prefix "A0001" matches AID
                    // "a00012345".
                    if (DevDataLists.DualAID != null && DevDataLists.DualAID.Any(dualAid => aid.StartsWith(dualAid, StringComparison.InvariantCultureIgnoreCase)))
                        return CardType.Dual;
                    if (DevDataLists.DebitAID != null && DevDataLists.DebitAID.Any(debitAid => aid.StartsWith(debitAid, StringComparison.InvariantCultureIgnoreCase)))
                        return CardType.Debit;
                    return CardType.Credit;
                }

                /// <summary>
                /// AllowCashback
                /// </summary>
                private string[] CashbackAllowedForAID { get; set; }

                /// <summary>
                /// Method that checks whether the card with a specified AID type is allowed to have cashback transaction.
                /// </summary>
                /// <param name="aid">The AID of a card.</param>
                /// <returns>true if cashback is allowed for that card or false otherwise.</returns>
                public bool IsCashbackAllowedForAID(string aid)
                {
                    // A missing or empty list disallows cashback for every card.
                    if (CashbackAllowedForAID == null || CashbackAllowedForAID.Length == 0)
                        return false;
                    // Each entry is either a category keyword (debit, dual, credit, commondebit),
                    // compared without regard to case, or a literal AID prefix. For example,
                    // ["debit", "A0009"] allows cashback for debit-typed AIDs and for any AID
                    // starting with A0009.
                    return CashbackAllowedForAID.Any(cashbackAidStr =>
                    {
                        switch (cashbackAidStr.ToLower())
                        {
                            case "debit": return GetCardTypeByAID(aid) == CardType.Debit;
                            case "dual": return GetCardTypeByAID(aid) == CardType.Dual;
                            case "credit": return GetCardTypeByAID(aid) == CardType.Credit;
                            case "commondebit": return IsCommonDebitAID(aid);
                            default: return aid.StartsWith(cashbackAidStr, StringComparison.InvariantCultureIgnoreCase);
                        }
                    });
                }

                /// <summary>
                /// CommonDebitAID
                /// </summary>
                private string[] CommonDebitAID { get; set; }

                /// <summary>
                /// Method that checks whether the card with a specified AID type is a CommonDebit card.
                /// </summary>
                /// <param name="aid">The AID of a card.</param>
                /// <returns>true if the cart is CommonDebit or false otherwise.</returns>
                public bool IsCommonDebitAID(string aid)
                {
                    // Same prefix rule as the other AID lists, and false when the list is absent
                    // or empty.
                    if (CommonDebitAID == null || CommonDebitAID.Length == 0)
                        return false;
                    return CommonDebitAID.Any(commonAid => aid.StartsWith(commonAid, StringComparison.InvariantCultureIgnoreCase));
                }

                /// <summary>
                /// Gets Brand by Rid from master BrandByRid dictionary
                /// </summary>
                private Dictionary<string, Brand> BrandByRid { get; set; }

                /// <summary>
                /// Returns Brand.Default when the map or the RID is missing. Otherwise the value of
                /// the first key that is a case-insensitive prefix of the RID, in dictionary
                /// enumeration order, is returned.
                /// </summary>
                public Brand GetBrandByRid(string rid)
                {
                    if (BrandByRid == null || BrandByRid.Count == 0 || string.IsNullOrEmpty(rid))
                    {
                        return Brand.Default;
                    }
                    // When no key matches, FirstOrDefault yields the Brand type's default value.
                    return (from brandData in BrandByRid
                            where rid.ToUpperInvariant().StartsWith(brandData.Key.ToUpperInvariant())
                            select brandData.Value).FirstOrDefault();
                }
                #endregion
            }
        }
    }
}
