/*
 * Sends card authorizations, EMV authorizations, EMV voids, completion tags, signature images and
 * surcharge lookups to the gateway through TaldeTo.Transact and TaldeTo.Images, and turns the
 * replies into key/value lists and transaction dispositions. Authorization and reversal work comes
 * in pairs. A Request method takes an object[] state, builds the request from the shared
 * TransactionState and returns the reply as a list of KeyValuePair. A Result method takes the
 * finished Task<object> and an object[] of two delegates, reads the state back from the task's
 * AsyncState, and reports to the device and the caller. Each Request method writes the sent
 * request and the reply onto TransactionState.GatewayRequest and GatewayReply; the void and the
 * signature upload later read credentials, device fields and the gateway id from them. In the
 * Result methods and the signature and surcharge calls, failures become response entries instead
 * of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;// See IWebProxy, WebProxy
using System.Threading.Tasks;
using TaldeTo.Devices;

namespace IngenicoFenviLin
{
    /// <summary>
    /// Holds only static methods and no fields, so everything shared between calls lives on the
    /// TransactionState passed in.
    /// </summary>
    class Posting
    {
        /// <summary>
        /// Builds and sends an authorization request and returns the gateway reply as an ordered
        /// key/value list. state must be an object[] with the TransactionState at position 0 and
        /// the request key/value list at position 1. The request starts from
        /// TransactionState.GatewayRequest, so fields already set there are kept and only the
        /// amount, card, PIN and payment-type fields are filled here. The gateway call is made
        /// inline, so the method returns only after ProcessTransaction returns.
        /// </summary>
        internal static object PostAuthorizationRequest(object state)
        {
            var transactionState = (TransactionState)((object[])state)[0];
            var requestData = (List<KeyValuePair<string, string>>)((object[])state)[1];

            var returnData = new List<KeyValuePair<string, string>>();

            // The transport is configured from TransactionState on every call: debug flag,
            // transaction and stats URLs, and proxy settings.
            var slimTransact = new TaldeTo.Transact();
            slimTransact.debug = transactionState.IsDebug;
            slimTransact.transURL = transactionState.TransURL;
            slimTransact.statsURL = transactionState.StatsURL;
            slimTransact.UsePreconfigProxy = transactionState.UsePreconfiguredWebProxy;
            slimTransact.Proxy = transactionState.WebProxy;

            var request = transactionState.GatewayRequest;

            // IsEMV is read through .Value, so it must be set before this call; a null value
            // throws InvalidOperationException. On this branch the track data comes from
            // EquivalentTrackData, the type is forced to CREDIT, and cashback is not added to the
            // amount.
            if (transactionState.IsEMV.Value)
            {
                request.amount = transactionState.Amount.ToString("F2");
                // Every 'D' becomes '=', every 'F' anywhere in the string is removed, and the
                // result is wrapped in ';' and '?'. Example: "1234567890D2512F" becomes
                // ";1234567890=2512?".
                request.trackdata = ";" + transactionState.EquivalentTrackData.Replace('D', '=').Replace("F", "") + "?";
                request.transtype = "CREDIT";
            }
            else
            {
                // The amount sent includes cashback. Example: Amount 25.00 and Cashback 10.00 send
                // an amount of 35.00 with cashback "10.00".
                request.amount = (transactionState.Amount + transactionState.Cashback).ToString();
                request.cashback = transactionState.Cashback.ToString("F2");

                // With encryption on, the MagSwipeInfo value is passed through unchanged as track
                // data and marked TDES. Otherwise the value is split into fields and placed
                // according to the account data source code. Each key looked up with First() must
                // be present in requestData, or First() throws InvalidOperationException.
                if (transactionState.IsEncriptionOn == true)
                {
                    request.encryption_type = "TDES";
                    request.trackdata = requestData.Where(x => x.Key.Equals("AuthorizationREQMagSwipeInfo")).First().Value;
                }
                else
                {
                    var dataSource = requestData.Where(x => x.Key.Equals("AuthorizationREQAccountDataSource")).First().Value;
                    var encryptedData = requestData.Where(x => x.Key.Equals("AuthorizationREQMagSwipeInfo")).First().Value;
                    // MagSwipeInfo is split on the (char)0x1C separator; data[0] and data[1] are
                    // the first two fields. Example: "AAA", separator, "BBB" gives ["AAA", "BBB"].
                    // Branches that read data[1] need at least two fields.
                    var data = encryptedData.Split(new char[] { (char)0x1C });

                    // Source codes H, D, B, R and T are compared ignoring case. Any other code
                    // leaves the track and card fields as they were on the incoming request.
                    if (dataSource.Equals("H", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Encrypted Track2 Only - Manual Entry - Gateway generates random TrackData2
                        request.trackdata = "%" + data[0] + "?";
                    }
                    else if (dataSource.Equals("D", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Magstripe - should be build into STLV Sale2
                        request.trackdata = request.trackdata + ";" + data[0] + "?";
                    }
                    else if (dataSource.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Magstripe Fallback - should be built into STLV Sale2
                        if (!string.IsNullOrEmpty(data[0]))
                        {
                            // For this code, a non-empty first field becomes track 1 wrapped in
                            // '%' and '?'. An empty first field leaves trackdata as it was before
                            // this branch.
                            request.trackdata = "%" + data[0] + "?";
                        }

                        if (!string.IsNullOrEmpty(data[1]))
                        {
                            if (!string.IsNullOrEmpty(data[0]))
                            {
                                // When both fields are present, the second is cut at the first
                                // place the first field's text occurs in it, and that prefix is
                                // appended as track 2. Example: data[0] "ABC" and data[1] "XYZABC"
                                // give IndexOf 3, Substring(0, 3) "XYZ", and trackdata
                                // "%ABC?;XYZ?". data[0] must occur in data[1]; otherwise IndexOf
                                // returns -1 and Substring throws ArgumentOutOfRangeException.
                                request.trackdata = request.trackdata + ";" + data[1].Substring(0, data[1].IndexOf(data[0])) + "?";
                            }
                            else
                            {
                                // With only the second field present, it becomes the whole track
                                // data in the form ";...?".
                                request.trackdata = ";" + data[1] + "?";
                            }
                        }
                    }
                    else if (dataSource.Equals("R", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // NowNow - Encrypted Track2, CVV2, EXP Date and PAN
                        var carddata = data[1].Split(new char[] { (char)0x3D });
                        // The second field is split on (char)0x3D. Part 0 is sent as the card
                        // number, and part 1 begins with the expiry, year first then month.
                        // Example: parts ["1234567890", "2512"] give expyear "25" and expmonth
                        // "12"; a third part, when present, is sent as cvv2. Part 1 needs at least
                        // four characters.
                        request.cardnumber = carddata[0];
                        request.expyear = carddata[1].Substring(0, 2);
                        request.expmonth = carddata[1].Substring(2, 2);

                        if(carddata.Length > 2)
                        {
                            request.cvv2 = carddata[2];
                        }
                    }
                    else if (dataSource.Equals("T", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Bluetooth - Encrypted Clear Text that includes CVV2, EXP Date, PAN
                        var carddata = data[0].Split(new char[] { (char)0x3D });
                        // Same layout as the R branch, but read from the first field. Here the
                        // third part is required: with fewer than three parts, carddata[2] throws
                        // IndexOutOfRangeException.
                        request.cardnumber = carddata[0];
                        request.expyear = carddata[1].Substring(0, 2);
                        request.expmonth = carddata[1].Substring(2, 2);
                        request.cvv2 = carddata[2];
                    }
                }

                // The PIN block and key serial number are set for every non-EMV request, whatever
                // the data source. requestData must contain all four PIN keys, or First() throws.
                request.pinblock = requestData.Where(x => x.Key.Equals("AuthorizationREQPINEncriptedBlock")).First().Value;

                // The KSN is a plain concatenation of key set identifier, device id and encryption
                // counter, in that order and with no separators. Example: "AB" + "CD" + "EF" gives
                // "ABCDEF"; changing the order changes the KSN sent.
                request.ksn = requestData.Where(x => x.Key.Equals("AuthorizationREQPINKeySetIdentifier")).First().Value
                    + requestData.Where(x => x.Key.Equals("AuthorizationREQPINDeviceId")).First().Value
                    + requestData.Where(x => x.Key.Equals("AuthorizationREQPINEncriptionCounter")).First().Value;
            }

            #region Debit/EBT work
            {
                // "C" adds an "ebt" entry taken from the configuration, "D" adds "ebt" with the
                // value "FS", and "H" sets the card type to "GC". Any other type, including null,
                // leaves the request unchanged. This runs on both the EMV and non-EMV branches.
                string paymenttype = transactionState.PaymentType;
                switch (paymenttype)
                {
                    case "C":
                        transactionState.GatewayRequest.industry_specifics.Add("ebt", transactionState.Configuration.cfg_EBT);
                        break;

                    case "D":
                        transactionState.GatewayRequest.industry_specifics.Add("ebt", "FS");
                        break;

                    case "H":
                        request.cardtype = "GC";
                        break;
                };
            }
            #endregion Debit/EBT work

            // Saving the composed request back matters: ReverseEMVAuthorizationRequest and
            // UploadSignatureFromDevice later read credentials, device fields and ids from
            // GatewayRequest.
            transactionState.GatewayRequest = request;

            // Gateway timeout in seconds. The EMV authorization and the void use the same 90;
            // completion tags and surcharge lookups use 600.
            var timeout = 90; // seconds

            // Exceptions from ProcessTransaction propagate out of this method.
            // PostAuthorizationResult handles a faulted task by turning the exception chain into
            // an "Exception" entry.
            var response = slimTransact.ProcessTransaction(request, timeout);

            // GatewayReply keeps the reply object; its gateid is later parsed by the void and the
            // signature upload.
            transactionState.GatewayReply = response;

            // The key names below are a contract: PostAuthorizationResult looks up "ApprovedAmt",
            // "Response" and "ResponseDescription" by exact, case-sensitive key, and First()
            // throws if one is missing. Renaming a key breaks the result handling.
            returnData.Add(new KeyValuePair<string, string>("Response", response.response));
            returnData.Add(new KeyValuePair<string, string>("ResponseCode", response.responsecode));
            returnData.Add(new KeyValuePair<string, string>("ResponseDescription", response.description));
            returnData.Add(new KeyValuePair<string, string>("ResponseURL", response.responseurl));

            returnData.Add(new KeyValuePair<string, string>("Approved", response.approved));
            returnData.Add(new KeyValuePair<string, string>("AuthCode", response.authcode));
            returnData.Add(new KeyValuePair<string, string>("CVV2Reply", response.cvv2reply));
            returnData.Add(new KeyValuePair<string, string>("AVSReply", response.avsreply));
            returnData.Add(new KeyValuePair<string, string>("GateId", response.gateid));
            returnData.Add(new KeyValuePair<string, string>("BankId", response.bankid));
            returnData.Add(new KeyValuePair<string, string>("CorporateCardIndicator", response.corporatecardindicator));
            returnData.Add(new KeyValuePair<string, string>("InvoiceNo", response.invoiceno));

            returnData.Add(new KeyValuePair<string, string>("FirstName", response.firstname));
            returnData.Add(new KeyValuePair<string, string>("LastName", response.lastname));
            returnData.Add(new KeyValuePair<string, string>("CardType", response.cardtype));
            returnData.Add(new KeyValuePair<string, string>("Last4", response.last4));
            returnData.Add(new KeyValuePair<string, string>("ExpMonth", response.expmonth));
            returnData.Add(new KeyValuePair<string, string>("ExpYear", response.expyear));
            returnData.Add(new KeyValuePair<string, string>("ProcessorToken", response.processor_token));
            returnData.Add(new KeyValuePair<string, string>("ApprovedHSAAmt", response.approvedhsaamt));

			// Host Card Limitations
			if (transactionState.PaymentType.Equals("H") && transactionState.Amount > 0.00M && string.IsNullOrWhiteSpace(response.approvedamt)) {
				// Host Card does not provide approved amount on approvals until batch close
				returnData.Add(new KeyValuePair<string, string>("ApprovedAmt", transactionState.Amount.ToString("F2")));
			} else {
				// When the host-card case above does not apply, ApprovedAmt is the gateway's value
				// as is, possibly blank, and PostAuthorizationResult treats blank as 0.00.
				// Example: PaymentType "H", Amount 12.50 and a blank approvedamt report "12.50";
				// PaymentType "C" with a blank approvedamt reports blank.
				returnData.Add(new KeyValuePair<string, string>("ApprovedAmt", response.approvedamt));
			}

            returnData.Add(new KeyValuePair<string, string>("Bal", response.bal));
            returnData.Add(new KeyValuePair<string, string>("ReturnCheckServiceCharge", response.returncheckservicecharge));
            returnData.Add(new KeyValuePair<string, string>("RecvData", response.recvdata));
            returnData.Add(new KeyValuePair<string, string>("SendData", response.senddata));

            // The list keeps insertion order, but callers read entries by key, not by position.
            return returnData;
        }

        /// <summary>
        /// Handles a finished task whose result is a list like the one PostAuthorizationRequest
        /// returns. callback must be an object[] with the device-command delegate at 0 and a
        /// completion delegate at 1; the completion delegate takes the state, the request list and
        /// the response list. The task's AsyncState must have the same object[] layout the request
        /// method takes. On fault the device gets IsBusy with an "Exception" entry. On success the
        /// device gets SetTagList with the reply, and the approved amounts and disposition are set
        /// before the completion delegate runs.
        /// </summary>
        internal static void PostAuthorizationResult(Task<object> t, object callback)
        {
            // requestData starts as an empty list, but both branches replace it from AsyncState
            // before it is used.
            TransactionState transactionState = null;
            var requestData = new List<KeyValuePair<string, string>>();

            // Both casts throw InvalidCastException if the delegates have other signatures.
            // Element 1 must take three arguments here, unlike the reversal handler's two.
            var callbacks = (Action<TaldeTo.Devices.CommandId, List<KeyValuePair<string, string>>, List<TaldeTo.Devices.Tag>, Boolean>)((object[])callback)[0];
            var taskCompletionCallback = (Action<TransactionState, List<KeyValuePair<string, string>>, List<KeyValuePair<string, string>>>)((object[])callback)[1];

            if (t.IsFaulted)
            {
                // Handle with a predicate that returns true for every exception marks them all as
                // handled, so nothing is rethrown from here.
                var ae = t.Exception;
                ae.Handle(x => { return true; });

                var sb = new StringBuilder();

                // Flatten unwraps nested AggregateExceptions. For each resulting exception, the
                // do-while walks its InnerException chain and writes type name, message and stack
                // trace for each level; a line of 20 dashes closes each top-level exception.
                // Example: one exception with one inner gives two entries, then one dash line.
                foreach (var ex in ae.Flatten().InnerExceptions)
                {
                    Exception ex1 = ex;

                    do
                    {
                        sb.AppendLine();
                        sb.AppendFormat("{0}\r\n{1}\r\n{2}", ex1.GetType().Name, ex1.Message, ex1.StackTrace);
                        sb.AppendLine();

                        Exception inner = ex1.InnerException;
                        ex1 = inner;
                    }
                    while (ex1 != null);

                    sb.Append('-', 20);
                    sb.AppendLine();
                }

                sb.AppendLine();

                transactionState = (TransactionState)((object[])t.AsyncState)[0];
                // Error is set before either delegate runs, so both see the failed disposition.
                transactionState.DispositionOnline = Disposition.Error;
                requestData = (List<KeyValuePair<string, string>>)((object[])t.AsyncState)[1];

                var responseData = new List<KeyValuePair<string, string>>();
                responseData.Add(new KeyValuePair<string, string>("Exception", sb.ToString()));

                // IsBusy is sent with the exception text and no tag list, and the completion
                // delegate then receives the same list as its response.
                callbacks(TaldeTo.Devices.CommandId.IsBusy, responseData, null, false);
                taskCompletionCallback(transactionState, requestData, responseData);
            }
            else
            {
                transactionState = (TransactionState)((object[])t.AsyncState)[0];
                requestData = (List<KeyValuePair<string, string>>)((object[])t.AsyncState)[1];
                // On this branch t.Result is the key/value list returned by the request method.
                List<KeyValuePair<string, string>> responseData = (List<KeyValuePair<string, string>>)t.Result;

                // The device receives the reply as a tag list before any state is updated, so it
                // sees the gateway values, not the computed disposition.
                callbacks(TaldeTo.Devices.CommandId.SetTagList, responseData, null, false);

                // A null or blank ApprovedAmt counts as 0.00. Otherwise decimal.Parse uses the
                // current culture, so the text must match its number format or FormatException is
                // thrown.
                var approvedAmount = responseData.Where(x => x.Key.Equals("ApprovedAmt")).First().Value;

                if (string.IsNullOrWhiteSpace(approvedAmount))
                {
                    transactionState.ApprovedAmount = 0.00M;
                }
                else
                {
                    transactionState.ApprovedAmount = decimal.Parse(responseData.Where(x => x.Key.Equals("ApprovedAmt")).First().Value);
                }

                // A partial approval approves something, but less than Amount + Cashback; cashback
                // is whatever the approval exceeds Amount by. Example with Amount 50.00 and
                // Cashback 20.00: an approval of 60.00 gives ApprovedCashback 10.00, and 40.00
                // gives 0.00. An approval of 70.00 is not partial and keeps the full 20.00. An
                // approval of 0.00 also takes the else branch and sets ApprovedCashback to
                // Cashback.
                if (transactionState.ApprovedAmount > 0.00M && transactionState.ApprovedAmount < transactionState.Amount + transactionState.Cashback)
                {
                    transactionState.IsPartial = true;

                    if (transactionState.ApprovedAmount > transactionState.Amount)
                    {
                        transactionState.ApprovedCashback = transactionState.ApprovedAmount - transactionState.Amount;
                    }
                    else
                    {
                        transactionState.ApprovedCashback = 0.00M;
                    }
                }
                else
                {
                    transactionState.ApprovedCashback = transactionState.Cashback;
                }

                var response = responseData.Where(x => x.Key.Equals("Response")).First().Value;
                // Approval depends only on Response being "Success", ignoring case; the Approved
                // and ResponseCode entries are not read here.
                if (response.Equals("Success", StringComparison.InvariantCultureIgnoreCase))
                {
                    transactionState.DispositionOnline = Disposition.Approved; //'A';
                    transactionState.DispositionText = "Approved $" + transactionState.ApprovedAmount.ToString("F2");
                }
                else
                {
                    transactionState.DispositionText = "Declined";

                    // The reason comes from the upper-cased ResponseDescription, so the checks
                    // below ignore case. The value must not be null, or ToUpper throws.
                    var reply = responseData.Where(x => x.Key.Equals("ResponseDescription")).First().Value.ToUpper();

                    // Order matters: the connection phrases are tested first, so a description
                    // with both "TIMED OUT" and "CALL" becomes TimeOut. Any description with
                    // "CALL" anywhere in it, such as "CALL CENTER", becomes a referral.
                    if (reply.Contains("TIMEOUT")
                        || reply.Contains("TIMEDOUT")
                        || reply.Contains("TIMED OUT")
                        || reply.Contains("UNABLE TO CONNECT")
                        || reply.Contains("COMMUNICATION"))
                    {
                        transactionState.DispositionOnline = Disposition.TimeOut;
                    }
                    else if(reply.Contains("CALL"))
                    {
                        transactionState.DispositionOnline = Disposition.Referral;
                        // Only the referral case extends the text, giving "Declined - Voice
                        // Referral"; a timeout still shows "Declined".
                        transactionState.DispositionText += " - Voice Referral";
                    }
                    else
                    {
                        transactionState.DispositionOnline = Disposition.Declined;
                    }
                }

                // The completion delegate runs last, after ApprovedAmount, ApprovedCashback,
                // IsPartial and the disposition fields are set.
                taskCompletionCallback.Invoke(transactionState, requestData, responseData);
            }
        }

        /// <summary>
        /// Sends an EMV authorization using the chip tags from the device. state must be an
        /// object[] holding the TransactionState, the request key/value list and the device tag
        /// list, at positions 0 to 2. Tag 1005 decides whether tag 9F02 replaces the amount; the
        /// tag string is then composed, and the reply comes back as a key/value list that also
        /// carries EMVReplyTags.
        /// </summary>
        internal static object PostEMVAuthorizationRequest(object state)
        {
            var transactionState = (TransactionState)((object[])state)[0];
            var requestData = (List<KeyValuePair<string, string>>)((object[])state)[1];
            var tagList = (List<TaldeTo.Devices.Tag>)((object[])state)[2];

            var returnData = new List<KeyValuePair<string, string>>();

            var slimTransact = new TaldeTo.Transact();
            slimTransact.debug = transactionState.IsDebug;
            slimTransact.transURL = transactionState.TransURL;
            slimTransact.statsURL = transactionState.StatsURL;
            slimTransact.UsePreconfigProxy = transactionState.UsePreconfiguredWebProxy;
            slimTransact.Proxy = transactionState.WebProxy;

            var request = transactionState.GatewayRequest;
            #region Compose Request

            // tagList must contain a 1005 tag, or First() throws. Values other than "00" and "01"
            // leave request.amount as it already was on GatewayRequest.
            var returnCheckAmountREQ = tagList.Where(x => x.TagId.Equals("1005")).First().Value;
            if (returnCheckAmountREQ.Equals("00"))//AskForAmount
            {
                var newAmount = tagList.Where(x => x.TagId.Equals("9F02")).First().Value;
                // The 9F02 value is treated as digits with two implied decimals, and a dot is
                // inserted before the last two. Example: "000000001234" becomes "0000000012.34".
                // The value needs at least two characters, or Insert throws.
                request.amount = newAmount.Insert((newAmount.Length - 2), ".");
            }
            else if (returnCheckAmountREQ.Equals("01"))//KeepSameAmount
            {
                request.amount = transactionState.Amount.ToString("F2");
            }

            // EMVTags from the request list is sent with the 5F20 and 5F24 strings from the state
            // appended in that order. A null tag string adds nothing, because string concatenation
            // treats null as empty.
            request.emvtags = requestData.Where(x => x.Key.Equals("EMVTags")).First().Value
                + transactionState.Tag5F20
                + transactionState.Tag5F24;

            #endregion Compose Request

            // Stored back because the void copies device fields and credentials from
            // GatewayRequest.
            transactionState.GatewayRequest = request;

            var timeout = 90; // seconds

            var response = slimTransact.ProcessTransaction(request, timeout);

            // The void reads gateid from this reply to choose which tags it sends.
            transactionState.GatewayReply = response;

            #region Compose Response

            // Same keys as the PostAuthorizationRequest reply, plus EMVReplyTags, which
            // PostEMVAuthorizationResult may rewrite in place. ApprovedAmt is passed through with
            // no host-card substitution.
            returnData.Add(new KeyValuePair<string, string>("Response", response.response));
            returnData.Add(new KeyValuePair<string, string>("ResponseCode", response.responsecode));
            returnData.Add(new KeyValuePair<string, string>("ResponseDescription", response.description));
            returnData.Add(new KeyValuePair<string, string>("ResponseURL", response.responseurl));

            returnData.Add(new KeyValuePair<string, string>("Approved", response.approved));
            returnData.Add(new KeyValuePair<string, string>("AuthCode", response.authcode));
            returnData.Add(new KeyValuePair<string, string>("CVV2Reply", response.cvv2reply));
            returnData.Add(new KeyValuePair<string, string>("AVSReply", response.avsreply));
            returnData.Add(new KeyValuePair<string, string>("GateId", response.gateid));
            returnData.Add(new KeyValuePair<string, string>("BankId", response.bankid));
            returnData.Add(new KeyValuePair<string, string>("CorporateCardIndicator", response.corporatecardindicator));
            returnData.Add(new KeyValuePair<string, string>("InvoiceNo", response.invoiceno));

            returnData.Add(new KeyValuePair<string, string>("FirstName", response.firstname));
            returnData.Add(new KeyValuePair<string, string>("LastName", response.lastname));
            returnData.Add(new KeyValuePair<string, string>("CardType", response.cardtype));
            returnData.Add(new KeyValuePair<string, string>("Last4", response.last4));
            returnData.Add(new KeyValuePair<string, string>("ExpMonth", response.expmonth));
            returnData.Add(new KeyValuePair<string, string>("ExpYear", response.expyear));
            returnData.Add(new KeyValuePair<string, string>("ProcessorToken", response.processor_token));
            returnData.Add(new KeyValuePair<string, string>("EMVReplyTags", response.emvreplytags));

            returnData.Add(new KeyValuePair<string, string>("ApprovedHSAAmt", response.approvedhsaamt));
            returnData.Add(new KeyValuePair<string, string>("ApprovedAmt", response.approvedamt));
            returnData.Add(new KeyValuePair<string, string>("Bal", response.bal));
            returnData.Add(new KeyValuePair<string, string>("ReturnCheckServiceCharge", response.returncheckservicecharge));
            returnData.Add(new KeyValuePair<string, string>("RecvData", response.recvdata));
            returnData.Add(new KeyValuePair<string, string>("SendData", response.senddata));

            #endregion Compose Response

            return returnData;
        }

        /// <summary>
        /// Handles a finished EMV authorization task; callback and AsyncState have the same layout
        /// as in PostAuthorizationResult. On success the device gets SetEMVTags with the reply.
        /// Approved amounts are computed only when Response is "Success". Declines are sorted into
        /// timeout, referral, PIN and plain decline, and BadPINCount tracks PIN retries.
        /// </summary>
        internal static void PostEMVAuthorizationResult(Task<object> t, object callback)
        {
            TransactionState transactionState = null;
            var requestData = new List<KeyValuePair<string, string>>();
            // tagList is still null when SetEMVTags is sent below. It is filled only in the
            // plain-decline branch, where it is used to inspect tag 8A.
            List<TaldeTo.Devices.Tag> tagList = null;

            var callbacks = (Action<TaldeTo.Devices.CommandId, List<KeyValuePair<string, string>>, List<TaldeTo.Devices.Tag>, Boolean>)((object[])callback)[0];
            var taskCompletionCallback = (Action<TransactionState, List<KeyValuePair<string, string>>, List<KeyValuePair<string, string>>>)((object[])callback)[1];

            if (t.IsFaulted) //====== Faulted
            {
                var ae = t.Exception;
                ae.Handle(x => { return true; });

                var sb = new StringBuilder();

                foreach (var ex in ae.Flatten().InnerExceptions)
                {
                    Exception ex1 = ex;

                    do
                    {
                        sb.AppendLine();
                        sb.AppendFormat("{0}\r\n{1}\r\n{2}", ex1.GetType().Name, ex1.Message, ex1.StackTrace);
                        sb.AppendLine();

                        Exception inner = ex1.InnerException;
                        ex1 = inner;
                    }
                    while (ex1 != null);

                    sb.Append('-', 20);
                    sb.AppendLine();
                }

                sb.AppendLine();

                transactionState = (TransactionState)((object[])t.AsyncState)[0];
                requestData = (List<KeyValuePair<string, string>>)((object[])t.AsyncState)[1];

                var responseData = new List<KeyValuePair<string, string>>();
                responseData.Add(new KeyValuePair<string, string>("Exception", sb.ToString()));

                callbacks(TaldeTo.Devices.CommandId.IsBusy, responseData, null, false);
                // Here Error is set after the IsBusy callback but before the completion delegate,
                // whereas PostAuthorizationResult sets it before both.
                transactionState.DispositionOnline = Disposition.Error; //'E';
                taskCompletionCallback(transactionState, requestData, responseData);
            }
            else // ===== Completed
            {
                transactionState = (TransactionState)((object[])t.AsyncState)[0];
                requestData = (List<KeyValuePair<string, string>>)((object[])t.AsyncState)[1];
                List<KeyValuePair<string, string>> responseData = (List<KeyValuePair<string, string>>)t.Result;

                callbacks(TaldeTo.Devices.CommandId.SetEMVTags, responseData, tagList, false);

                var response = responseData.Where(x => x.Key.Equals("Response")).First().Value;
                if (response.Equals("Success", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Parsed only on approval, so a decline leaves ApprovedAmount as it was. The
                    // partial and cashback rules match PostAuthorizationResult: Amount 50.00,
                    // Cashback 20.00 and an approval of 55.00 give ApprovedCashback 5.00.
                    transactionState.ApprovedAmount = decimal.Parse(responseData.Where(x => x.Key.Equals("ApprovedAmt")).First().Value);

                    if (transactionState.ApprovedAmount > 0.00M && transactionState.ApprovedAmount < transactionState.Amount + transactionState.Cashback)
                    {
                        transactionState.IsPartial = true;

                        if (transactionState.ApprovedAmount > transactionState.Amount)
                        {
                            transactionState.ApprovedCashback = transactionState.ApprovedAmount - transactionState.Amount;
                        }
                        else
                        {
                            transactionState.ApprovedCashback = 0.00M;
                        }
                    }
                    else
                    {
                        transactionState.ApprovedCashback = transactionState.Cashback;
                    }

                    transactionState.DispositionOnline = Disposition.Approved; //'A';
                }
                else
                {
                    // As in PostAuthorizationResult, the upper-cased ResponseDescription drives
                    // the outcome, but DispositionText is not changed on this path.
                    var reply = responseData.Where(x => x.Key.Equals("ResponseDescription")).First().Value.ToUpper();

                    if (reply.Contains("TIMEOUT")
                        || reply.Contains("TIMEDOUT")
                        || reply.Contains("TIMED OUT")
                        || reply.Contains("UNABLE TO CONNECT")
                        || reply.Contains("COMMUNICATION"))
                    {
                        transactionState.DispositionOnline = Disposition.TimeOut;
                    }
                    else if (reply.Contains("CALL"))
                    {
                        transactionState.DispositionOnline = Disposition.Referral;
                    }
                    else
                    {
                        // A description with "PIN" and "EXCEED" gives PINExceeded, and any other
                        // PIN description counts as a bad PIN. BadPINCount is incremented before
                        // the comparison, so with a limit of 3 the first two bad-PIN replies give
                        // BadPIN and the third gives Declined.
                        if (reply.Contains("PIN"))
                        {
                            if (reply.Contains("EXCEED"))
                            {
                                transactionState.DispositionOnline = Disposition.PINExceeded;
                            }
                            else
                            {
                                transactionState.DispositionOnline = Disposition.BadPIN;

                                if (++transactionState.BadPINCount >= TransactionState.MAX_BAD_PIN_COUNT)
                                {
                                    // Kill the PIN activity on the device 
                                    transactionState.DispositionOnline = Disposition.Declined;
                                }
                            }
                        }
                        else // should never get this response for non EMV transactions
                        {
                            transactionState.DispositionOnline = Disposition.Declined;

                            // Builds the device tag list for the decline from the reply. The check
                            // below expects it to contain an 8A tag, since First throws otherwise.
                            tagList = IngenicoCommands.Commands.GetTagList(transactionState.DispositionOnline, responseData);

                            #region Sign Later Work
                            { // Sign Later Work solely for Host Cards when Ingenico fails to parse the CVM and does not send the device the correct tags
                                // Only an 8A value of "55" leads here; any other value keeps the
                                // plain Declined. The counter is shared with the PIN branch above,
                                // so earlier bad PINs move it closer to the limit.
                                if (tagList.First(x => x.TagId.Equals("8A")).Value.Equals("55"))
                                {
                                    // Handle the fact that the Host Card processor forces a signature on a PIN challenge
                                    // Host Cards usually do not support signatures
                                    transactionState.BadPINCount++;

                                    // The count is compared after its increment. With a limit of
                                    // 3, a count of 1 becomes 2 and gives BadPIN; a count of 2
                                    // becomes 3 and leads to the reply being rewritten instead.
                                    if (transactionState.BadPINCount < TransactionState.MAX_BAD_PIN_COUNT)
                                    {
                                        // Allow a second PIN entry if one was not performed
                                        transactionState.DispositionOnline = Disposition.BadPIN;
                                    }
                                    else
                                    {
                                        // In sign Later processing, chip declined (by TaldeTo.dll) when it needed a second PIN, therefore
                                        // build our own tag list, call this new tag list "DECLINE" - overriding TaldeTo.dll
                                        int emvReplyTagIndex = responseData.FindIndex(x => x.Key.Equals("EMVReplyTags"));
                                        // Every "8A023535" in EMVReplyTags is replaced by
                                        // "8A023035", while DispositionOnline stays Declined.
                                        // KeyValuePair is immutable, so a new pair is stored at
                                        // the same index rather than the old one being edited.
                                        var replacementTagList = responseData[emvReplyTagIndex].Value.Replace("8A023535", "8A023035");
                                        responseData[emvReplyTagIndex] = new KeyValuePair<string, string>("EMVReplyTags", replacementTagList);
                                    }
                                }
                            }
                            #endregion Sign Later Work
                        }
                    }
                }

                // Runs after any EMVReplyTags rewrite, so the completion delegate receives the
                // modified reply.
                taskCompletionCallback.Invoke(transactionState, requestData, responseData);
            }
        }

        /// <summary>
        /// Sends a VOID for an EMV transaction, built as a new request rather than from
        /// GatewayRequest. state must be an object[] with the TransactionState at position 0.
        /// GatewayRequest and GatewayReply must already be set, since device fields, credentials
        /// and gateid are read from them. The emvmode, tag set and amount follow what the earlier
        /// authorization recorded, and the new request and reply then replace GatewayRequest and
        /// GatewayReply.
        /// </summary>
        internal static object ReverseEMVAuthorizationRequest(object state)
        {
            var transactionState = (TransactionState)((object[])state)[0];

            var returnData = new List<KeyValuePair<string, string>>();

            var slimTransact = new TaldeTo.Transact();
            slimTransact.debug = transactionState.IsDebug;
            slimTransact.transURL = transactionState.TransURL;
            slimTransact.statsURL = transactionState.StatsURL;
            slimTransact.UsePreconfigProxy = transactionState.UsePreconfiguredWebProxy;
            slimTransact.Proxy = transactionState.WebProxy;

            var request = new TaldeTo.Transact.ProcessTransactionRequest();
            request.transtype = "VOID";

            // An EMV authorization request was received and EMVError is set with code "ARRT":
            // TimeoutReversal. Otherwise, a received request with an Approved online disposition
            // gives OfflineChip. Any other case leaves emvmode unset.
            if (transactionState.ReceivedEMVAuthorizationRequest && transactionState.EMVError && transactionState.EMVErrorCode.Equals("ARRT"))
            {
                request.emvmode = "TimeoutReversal";
            }
            else if (transactionState.ReceivedEMVAuthorizationRequest && transactionState.DispositionOnline == Disposition.Approved)
            {
                request.emvmode = "OfflineChip";
            }

            request.devicemake = transactionState.GatewayRequest.devicemake;
            request.devicemodel = transactionState.GatewayRequest.devicemodel;
            request.deviceserialno = transactionState.GatewayRequest.deviceserialno;

            // Without a gateway id from the earlier reply, the void carries tags 9F02 and 57, plus
            // FF21 when present. With an id, the id is sent, and whichever of 9F02, 95, 9F10 and
            // 9F26 are non-null are appended in that order to the initially null emvtags.
            if (string.IsNullOrWhiteSpace(transactionState.GatewayReply.gateid))
            {
                request.emvtags = transactionState.Tag9F02 + transactionState.Tag57;

                if(transactionState.TagFF21 != null)
                {
                    request.emvtags += transactionState.TagFF21;
                }
            }
            else
            {
                // int.Parse needs gateid to be a plain integer string; anything else throws
                // FormatException out of this method.
                request.gateid = int.Parse(transactionState.GatewayReply.gateid);

                if (transactionState.Tag9F02 != null)
                {
                    request.emvtags += transactionState.Tag9F02;
                }

                if (transactionState.Tag95 != null)
                {
                    request.emvtags += transactionState.Tag95;
                }

                if (transactionState.Tag9F10 != null)
                {
                    request.emvtags += transactionState.Tag9F10;
                }

                if (transactionState.Tag9F26 != null)
                {
                    request.emvtags += transactionState.Tag9F26;
                }
            }

            // The void uses the approved amount when one was recorded, otherwise the requested
            // amount. Example: Amount 50.00 with ApprovedAmount 30.00 voids "30.00"; with
            // ApprovedAmount 0.00 it voids "50.00".
            if (transactionState.ApprovedAmount > 0.00M)
            {
                request.amount = transactionState.ApprovedAmount.ToString("F2");
            }
            else
            {
                request.amount = transactionState.Amount.ToString("F2");
            }

            // These copies read the previous GatewayRequest before it is replaced below. Moving
            // that assignment above these lines would copy the new request's unset fields instead.
            request.username = transactionState.GatewayRequest.username;
            request.password = transactionState.GatewayRequest.password;
            request.clientid = transactionState.GatewayRequest.clientid;
            request.siteid = transactionState.GatewayRequest.siteid;
            request.priceid = transactionState.GatewayRequest.priceid;
            request.product = transactionState.GatewayRequest.product;
            request.version = transactionState.GatewayRequest.version;
            request.key = transactionState.GatewayRequest.key;
            request.clerkname = transactionState.GatewayRequest.clerkname;
            request.deviceid = transactionState.GatewayRequest.deviceid;

            transactionState.GatewayRequest = request;

            var timeout = 90; // seconds

            // Same 90-second limit as the authorizations; exceptions are not handled in this
            // method.
            var response = slimTransact.ProcessTransaction(request, timeout);

            transactionState.GatewayReply = response;

            // Same reply keys as the EMV authorization, including EMVReplyTags, which
            // ReverseEMVAuthorizationResult passes to the device with SetEMVTags.
            returnData.Add(new KeyValuePair<string, string>("Response", response.response));
            returnData.Add(new KeyValuePair<string, string>("ResponseCode", response.responsecode));
            returnData.Add(new KeyValuePair<string, string>("ResponseDescription", response.description));
            returnData.Add(new KeyValuePair<string, string>("ResponseURL", response.responseurl));

            returnData.Add(new KeyValuePair<string, string>("Approved", response.approved));
            returnData.Add(new KeyValuePair<string, string>("AuthCode", response.authcode));
            returnData.Add(new KeyValuePair<string, string>("CVV2Reply", response.cvv2reply));
            returnData.Add(new KeyValuePair<string, string>("AVSReply", response.avsreply));
            returnData.Add(new KeyValuePair<string, string>("GateId", response.gateid));
            returnData.Add(new KeyValuePair<string, string>("BankId", response.bankid));
            returnData.Add(new KeyValuePair<string, string>("CorporateCardIndicator", response.corporatecardindicator));
            returnData.Add(new KeyValuePair<string, string>("InvoiceNo", response.invoiceno));

            returnData.Add(new KeyValuePair<string, string>("FirstName", response.firstname));
            returnData.Add(new KeyValuePair<string, string>("LastName", response.lastname));
            returnData.Add(new KeyValuePair<string, string>("CardType", response.cardtype));
            returnData.Add(new KeyValuePair<string, string>("Last4", response.last4));
            returnData.Add(new KeyValuePair<string, string>("ExpMonth", response.expmonth));
            returnData.Add(new KeyValuePair<string, string>("ExpYear", response.expyear));
            returnData.Add(new KeyValuePair<string, string>("ProcessorToken", response.processor_token));
            returnData.Add(new KeyValuePair<string, string>("EMVReplyTags", response.emvreplytags));

            returnData.Add(new KeyValuePair<string, string>("ApprovedHSAAmt", response.approvedhsaamt));
            returnData.Add(new KeyValuePair<string, string>("ApprovedAmt", response.approvedamt));
            returnData.Add(new KeyValuePair<string, string>("Bal", response.bal));
            returnData.Add(new KeyValuePair<string, string>("ReturnCheckServiceCharge", response.returncheckservicecharge));
            returnData.Add(new KeyValuePair<string, string>("RecvData", response.recvdata));
            returnData.Add(new KeyValuePair<string, string>("SendData", response.senddata));

            return returnData;
        }

        /// <summary>
        /// Handles a finished void task. Unlike the authorization handlers, its completion delegate
        /// takes only the TransactionState and the response list, and AsyncState needs only the
        /// state at position 0. Neither branch changes any disposition or amount on the state.
        /// </summary>
        internal static void ReverseEMVAuthorizationResult(Task<object> t, object callback)
        {
            TransactionState transactionState = null;

            var callbacks = (Action<TaldeTo.Devices.CommandId, List<KeyValuePair<string, string>>, List<TaldeTo.Devices.Tag>, Boolean>)((object[])callback)[0];
            var taskCompletionCallback = (Action<TransactionState, List<KeyValuePair<string, string>>>)((object[])callback)[1];

            if (t.IsFaulted)
            {
                var ae = t.Exception;
                ae.Handle(x => { return true; });

                var sb = new StringBuilder();

                foreach (var ex in ae.Flatten().InnerExceptions)
                {
                    Exception ex1 = ex;

                    do
                    {
                        sb.AppendLine();
                        sb.AppendFormat("{0}\r\n{1}\r\n{2}", ex1.GetType().Name, ex1.Message, ex1.StackTrace);
                        sb.AppendLine();

                        Exception inner = ex1.InnerException;
                        ex1 = inner;
                    }
                    while (ex1 != null);

                    sb.Append('-', 20);
                    sb.AppendLine();
                }

                sb.AppendLine();

                transactionState = (TransactionState)((object[])t.AsyncState)[0];

                var responseData = new List<KeyValuePair<string, string>>();
                responseData.Add(new KeyValuePair<string, string>("Exception", sb.ToString()));

                // On fault the device gets IsBusy with the exception text, and the completion
                // delegate receives the same single-entry list.
                callbacks(TaldeTo.Devices.CommandId.IsBusy, responseData, null, false);

                taskCompletionCallback(transactionState, responseData);
            }
            else
            {
                transactionState = (TransactionState)((object[])t.AsyncState)[0];
                var responseData = (List<KeyValuePair<string, string>>)t.Result;

                // On success the reply goes to the device with SetEMVTags and no separate tag
                // list.
                callbacks(TaldeTo.Devices.CommandId.SetEMVTags, responseData, null, false);

                taskCompletionCallback(transactionState, responseData);
            }
        }

        /// <summary>
        /// Sends the final EMV tags for a transaction through a transport configured from the
        /// values in state, with no TransactionState involved. state must be an object[] holding
        /// nine values in this order: debug flag, transaction URL, stats URL, proxy flag,
        /// IWebProxy, gateway id as int, tag string, user name and password. A wrong type at any
        /// position fails its cast.
        /// </summary>
        public static void PostTransactionCompletionTags(object state)
        {
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var useProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var gateid = (int)((object[])state)[5];
            var tags = (string)((object[])state)[6];
            var username = (string)((object[])state)[7];
            var password = (string)((object[])state)[8];

            var slimTransact = new TaldeTo.Transact();
            slimTransact.debug = debug;
            slimTransact.transURL = transURL;
            slimTransact.statsURL = statsURL;
            slimTransact.UsePreconfigProxy = useProxy;
            slimTransact.Proxy = proxy;

            var request = new TaldeTo.Transact.ProcessTransactionCompletionRequest();
            request.username = username;
            request.password = password;
            request.gateid = gateid;
            request.emvtags = tags;

            // Allows up to 600 seconds, much longer than the 90 used for authorizations; the reply
            // is not passed back to the caller.
            var timeout = 600; // seconds

            var response = slimTransact.ProcessTransactionCompletion(request, timeout);
        }

        /// <summary>
        /// Uploads the captured signature for a transaction that already has a gateway id. state
        /// must be an object[] with the TransactionState at position 0 and the device-command
        /// delegate at position 1. Whatever happens inside the try, the delegate is called with
        /// UploadSignatureResult and either the reply fields or the error entries.
        /// </summary>
        public static void UploadSignatureFromDevice(object state)
        {
            var transactionState = (TransactionState)((object[])state)[0];
            var callbacks = (Action<TaldeTo.Devices.CommandId, List<KeyValuePair<string, string>>, List<TaldeTo.Devices.Tag>, Boolean>)((object[])state)[1];

            var images = new TaldeTo.Images();
            // Debug output is turned on for this transport regardless of TransactionState.IsDebug.
            images.debug = true;
            images.transURL = transactionState.TransURL;
            images.statsURL = transactionState.StatsURL;
            images.UsePreconfigProxy = transactionState.UsePreconfiguredWebProxy;
            images.Proxy = transactionState.WebProxy;

            var transactionRequest = transactionState.GatewayRequest;

            var request = new TaldeTo.Images.UploadSignatureRequest();
            request.username = transactionRequest.username;
            request.password = transactionRequest.password;
            request.siteid = transactionRequest.siteid;
            request.filetype = "2"; // png
            // The image data is the value of the first Signature entry.
            request.imagedata = transactionState.Signature[0].Value;

            var returnData = new List<KeyValuePair<string, string>>();
            TaldeTo.Images.UploadSignatureReply response = null;

            try
            {
                // Parsing gateid inside the try means a missing or non-numeric gateway id is
                // reported through the error entries rather than thrown to the caller. The upload
                // waits up to 60 seconds.
                request.gateid = int.Parse(transactionState.GatewayReply.gateid);
                response = images.UploadSignature(request, 60);
                // SignatureGatewayReply is set only when the upload returns; on error it keeps its
                // previous value.
                transactionState.SignatureGatewayReply = response;

                returnData.Add(new KeyValuePair<string, string>("Response", response.response));
                returnData.Add(new KeyValuePair<string, string>("ResponseCode", response.responsecode));
                returnData.Add(new KeyValuePair<string, string>("ResponseDescription", response.description));
                returnData.Add(new KeyValuePair<string, string>("ResponseURL", response.responseurl));
            }
            catch (Exception ex)
            {
                // Same chain rendering as the task handlers: each InnerException level adds its
                // type, message and stack trace.
                var sb = new StringBuilder();

                Exception ex1 = ex;

                do
                {
                    sb.AppendLine();
                    sb.AppendFormat("{0}\r\n{1}\r\n{2}", ex1.GetType().Name, ex1.Message, ex1.StackTrace);
                    sb.AppendLine();

                    Exception inner = ex1.InnerException;
                    ex1 = inner;
                } while (ex1 != null);

                sb.AppendLine();

                // The error entries use Response "Error" and ResponseCode "2", the same values
                // GetSurcharge puts in its reply on failure. No ResponseURL entry is added on this
                // path.
                returnData.Add(new KeyValuePair<string, string>("Response", "Error"));
				returnData.Add(new KeyValuePair<string, string>("ResponseCode", "2"));
                returnData.Add(new KeyValuePair<string, string>("ResponseDescription", sb.ToString()));
            }
            finally
            {
				// Calling the delegate in finally means the device hears back after a successful
				// upload and after a caught exception alike.
				callbacks(TaldeTo.Devices.CommandId.UploadSignatureResult, returnData, null, false);
            }
        }

        /// <summary>
        /// Asks the gateway for a surcharge on TransactionState.Amount for the card's first six
        /// digits. Any exception inside the try is turned into a reply with code "2" instead of
        /// being thrown.
        /// </summary>
        public static TaldeTo.Transact.GetSurchargeReply GetSurcharge(TransactionState transactionState)
        {
            // Created up front so the catch block has a reply object to fill in when the gateway
            // call throws before returning one.
            var response = new TaldeTo.Transact.GetSurchargeReply();

            try
            {
                var slimTransact = new TaldeTo.Transact();
                slimTransact.debug = transactionState.IsDebug;
                slimTransact.transURL = transactionState.TransURL;
                slimTransact.statsURL = transactionState.StatsURL;
                slimTransact.UsePreconfigProxy = transactionState.UsePreconfiguredWebProxy;
                slimTransact.Proxy = transactionState.WebProxy;

                var request = new TaldeTo.Transact.GetSurchargeRequest();
                request.username = transactionState.GatewayRequest.username;
                request.password = transactionState.GatewayRequest.password;
                request.clientid = transactionState.GatewayRequest.clientid;
                request.siteid = transactionState.GatewayRequest.siteid;
                request.amount = transactionState.Amount.ToString("F2");
                // The card prefix is the first six characters of Pan when Pan is not blank,
                // otherwise of EquivalentTrackData. Example: Pan "1234567890123" gives "123456". A
                // source shorter than six characters throws, and the catch turns that into an
                // error reply.
                request.cardnumber = string.IsNullOrWhiteSpace(transactionState.Pan) ? transactionState.EquivalentTrackData.Substring(0, 6) : transactionState.Pan.Substring(0, 6);

                var timeout = 600; // seconds

                response = slimTransact.GetSurcharge(request, timeout);
            }
            catch (Exception ex)
            {
                // The error reply carries the exception's type and message, but not its stack
                // trace or inner exceptions, unlike the other handlers here.
                response.responsecode = "2";
                response.response = "Error";
                response.description = "'GetSurcharge() threw an exception:" + Environment.NewLine +
                    ex.GetType().Name + Environment.NewLine +
                    ex.Message;
            }

            return response;
        }
    }
}
