/*
 * Calls the gateway's transaction service under transURL: each public method passes its typed
 * request and a fresh reply to Gateway.Call and returns the result. That result is null on a
 * timeout, a reply with response "Error" when the gateway cannot be reached, or a reply filled
 * from the XML answer. Requests become form bodies through GatewayRequestBase.Serialize, one
 * name=value pair per public property. Reply fields are set by name with case ignored, and only
 * string, int and bool members are filled. The endpoint, proxy and debug fields are shared by
 * every call, so set them before the first one.
 */
using System.Collections.Generic;
using System.Net;

namespace TaldeTo
{
    /// <summary>
    /// The gateway's transaction calls. Each posts its request to transURL/transact.asmx/&lt;call&gt;
    /// and waits up to timeoutSeconds; see Gateway.Call for what a failure gives.
    /// Request members are properties with non-null defaults, because callers fill them through
    /// NorlaZa.Converters.FromDictionaryToObject; reply members are fields.
    /// </summary>
    public class Transact
    {
        /// <summary>
        /// When true, Gateway.Call writes the URL and raw answer to Trace after each call that got
        /// an answer. Timeouts and unreachable gateways return before the trace is written.
        /// </summary>
        public bool debug;
        public string transURL;
        public string statsURL;
        public bool UsePreconfigProxy;
        public IWebProxy Proxy;

        /// <summary>
        /// Leaves transURL null, debug false and no proxy. Set the public fields before calling,
        /// because each call builds its URL from transURL.
        /// </summary>
        public Transact()
        {
        }

        /// <summary>
        /// statsURL is stored, but none of the calls here read it; every endpoint is under
        /// transURL.
        /// </summary>
        public Transact(string transURL, string statsURL, bool debug)
        {
            this.transURL = transURL;
            this.statsURL = statsURL;
            this.debug = debug;
        }

        public ProcessTransactionReply ProcessTransaction(ProcessTransactionRequest request, int timeoutSeconds)
        {
            // A timeoutSeconds of 30 becomes 30000 ms, set as both Timeout and ReadWriteTimeout. A
            // WebException with Timeout status gives null rather than a reply, so check for null
            // before reading fields.
            return Gateway.Call(transURL, "transact.asmx/ProcessTransaction", request, new ProcessTransactionReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
        }

        public ProcessTransactionCompletionReply ProcessTransactionCompletion(ProcessTransactionCompletionRequest request, int timeoutSeconds)
        {
            // Sends only the credentials, gateid and emvtags. The reply has no fields beyond the
            // base response, responsecode and description.
            return Gateway.Call(transURL, "transact.asmx/ProcessTransactionCompletion", request, new ProcessTransactionCompletionReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
        }

        public GetSurchargeReply GetSurcharge(GetSurchargeRequest request, int timeoutSeconds)
        {
            return Gateway.Call(transURL, "transact.asmx/GetSurcharge", request, new GetSurchargeReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
        }

        public GetConvenienceFeeReply GetConvenienceFee(GetConvenienceFeeRequest request, int timeoutSeconds)
        {
            return Gateway.Call(transURL, "transact.asmx/GetConvenienceFee", request, new GetConvenienceFeeReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
        }

        public GetHealthCardReply GetHealthCard(GetHealthCardRequest request, int timeoutSeconds)
        {
            return Gateway.Call(transURL, "transact.asmx/GetHealthCard", request, new GetHealthCardReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
        }

        /// <summary>
        /// Every property is serialized, including unset ones, so an untouched string goes out as
        /// name= and an untouched int as name=0. For example, amount "12.50" and an unset gateid
        /// give amount=12.50 and gateid=0.
        /// </summary>
        public class ProcessTransactionRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int clientid { get; set; }
            public int siteid { get; set; }
            public int priceid { get; set; }
            public string product { get; set; } = "";
            public string version { get; set; } = "";
            public string key { get; set; } = "";
            public string clerkname { get; set; } = "";
            public string deviceid { get; set; } = "";
            public string dllversion { get; set; } = "";
            public string devicemake { get; set; } = "";
            public string devicemodel { get; set; } = "";
            public string deviceserialno { get; set; } = "";
            public string emvkernel { get; set; } = "";
            public string readerpresent { get; set; } = "";
            public string chipreaderpresent { get; set; } = "";
            public string pinpadpresent { get; set; } = "";
            public string contactless { get; set; } = "";
            public string contactlessreader { get; set; } = "";
            public string cardpresent { get; set; } = "";
            public string kiosk { get; set; } = "";
            public string postype { get; set; } = "";
            public string transtype { get; set; } = "";
            public int gateid { get; set; }
            public string amount { get; set; } = "";
            public string cashback { get; set; } = "";
            public string surcharge { get; set; } = "";
            public string conveniencefee { get; set; } = "";
            public string gratuity { get; set; } = "";
            public string salestax { get; set; } = "";
            public string allow_partial { get; set; } = "";
            public string cardtype { get; set; } = "";
            public string cardnumber { get; set; } = "";
            public string expmonth { get; set; } = "";
            public string expyear { get; set; } = "";
            public string cvv2 { get; set; } = "";
            public string trackdata { get; set; } = "";
            public string pinblock { get; set; } = "";
            public string pinblockdata { get; set; } = "";
            public string ksn { get; set; } = "";
            public string emvmode { get; set; } = "";
            public string emvtags { get; set; } = "";
            public string encryption_type { get; set; } = "";
            public string temporary_token { get; set; } = "";
            public string processor_token { get; set; } = "";
            public string firstname { get; set; } = "";
            public string lastname { get; set; } = "";
            public string address { get; set; } = "";
            public string city { get; set; } = "";
            public string state { get; set; } = "";
            public string zip { get; set; } = "";
            public string country { get; set; } = "";
            public string phone { get; set; } = "";
            public string email { get; set; } = "";
            public string clientip { get; set; } = "";
            public string send_email { get; set; } = "";
            public string send_cc { get; set; } = "";
            public string cc_email { get; set; } = "";
            public string send_sms { get; set; } = "";
            /// <summary>
            /// Not sent under its own name: Serialize writes each entry as a field of its own, with
            /// key and value escaped, so {"room": "101"} adds room=101 and a null value is sent
            /// empty. A key equal to another property's name produces two fields of that name.
            /// </summary>
            public Dictionary<string, string> industry_specifics { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Each field is set from the answer element of the same name, and fields with no element
        /// keep "". An empty string therefore looks the same whether the element was missing or was
        /// sent empty.
        /// </summary>
        public class ProcessTransactionReply : GatewayReplyBase
        {
            public string authcode = "";
            public string approved = "";
            public string cvv2reply = "";
            public string avsreply = "";
            public string gateid = "";
            public string bankid = "";
            public string corporatecardindicator = "";
            public string invoiceno = "";
            public string firstname = "";
            public string lastname = "";
            public string cardtype = "";
            public string last4 = "";
            public string expmonth = "";
            public string expyear = "";
            public string processor_token = "";
            public string approvedhsaamt = "";
            public string approvedamt = "";
            public string bal = "";
            public string emvreplytags = "";
            public string cashback = "";
            public string tip = "";
            public string returncheckservicecharge = "";
        }

        public class ProcessTransactionCompletionRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int gateid { get; set; }
            public string emvtags { get; set; } = "";
        }

        public class ProcessTransactionCompletionReply : GatewayReplyBase
        {
        }

        public class GetSurchargeRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int clientid { get; set; }
            public int siteid { get; set; }
            public int gateid { get; set; }
            public string transtype { get; set; } = "";
            public string amount { get; set; } = "";
            public string cardnumber { get; set; } = "";
            public string trackdata { get; set; } = "";
            public string emvtags { get; set; } = "";
            public string encryption_type { get; set; } = "";
            public string cardpresent { get; set; } = "";
        }

        /// <summary>
        /// amount and surcharge are kept as the text received; no number parsing is done here.
        /// </summary>
        public class GetSurchargeReply : GatewayReplyBase
        {
            public string amount = "";
            public string surcharge = "";
            public string surcharge_message = "";
        }

        public class GetConvenienceFeeRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int clientid { get; set; }
            public int siteid { get; set; }
            public int gateid { get; set; }
            public string amount { get; set; } = "";
            public string paymenttype { get; set; } = "";
            public string cardnumber { get; set; } = "";
            public string trackdata { get; set; } = "";
            public string emvtags { get; set; } = "";
            public string encryption_type { get; set; } = "";
            public string cardpresent { get; set; } = "";
            public string recurring { get; set; } = "";
            public string pin { get; set; } = "";
        }

        /// <summary>
        /// conveniencefee is kept as the gateway's text; no amount is computed or checked here.
        /// </summary>
        public class GetConvenienceFeeReply : GatewayReplyBase
        {
            public string conveniencefee = "";
            public string conveniencefee_receiptlabel = "";
            public string conveniencefee_message = "";
        }

        /// <summary>
        /// Carries the same card fields as the surcharge and fee requests but no amount or
        /// transtype. The answer fills GetHealthCardReply.
        /// </summary>
        public class GetHealthCardRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int clientid { get; set; }
            public int siteid { get; set; }
            public int gateid { get; set; }
            public string cardnumber { get; set; } = "";
            public string trackdata { get; set; } = "";
            public string emvtags { get; set; } = "";
            public string encryption_type { get; set; } = "";
        }

        /// <summary>
        /// Fill reads NRecords with int.TryParse, so missing or unparsable text leaves 0.
        /// HealthCard is true only for "true" in any case or for "1", so "yes" gives false. Element
        /// names match these fields with case ignored, so a nrecords element also sets NRecords.
        /// </summary>
        public class GetHealthCardReply : GatewayReplyBase
        {
            public int NRecords;
            public bool HealthCard;
        }
    }
}
