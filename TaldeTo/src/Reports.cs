/*
 * Calls the gateway's report service under statsURL through Gateway.Call, which fills the reply's
 * string, int and bool fields from the answer's top-level elements. GetTransactionDetails then
 * parses the raw answer again and runs Gateway.Fill a second time on the nested transaction
 * element, because the first pass skips the reply's transaction member, which is an object. The
 * constructor sets the URLs and debug; UsePreconfigProxy and Proxy are set afterwards if needed,
 * and transURL is stored but not used here.
 */
using System.Net;
using System.Xml.Linq;

namespace TaldeTo
{
    /// <summary>
    /// The gateway's report calls. Each posts its request to statsURL/reports.asmx/&lt;call&gt;.
    /// </summary>
    public class Reports
    {
        public bool debug;
        public string transURL;
        public string statsURL;
        public bool UsePreconfigProxy;
        public IWebProxy Proxy;

        public Reports(string transURL, string statsURL, bool debug)
        {
            this.transURL = transURL;
            this.statsURL = statsURL;
            this.debug = debug;
        }

        /// <summary>
        /// The reply's transaction element holds the transaction's fields, read into
        /// reply.transaction.
        /// </summary>
        public GetTransactionDetailsReply GetTransactionDetails(GetTransactionDetailsRequest request, int timeoutSeconds)
        {
            var reply = Gateway.Call(statsURL, "reports.asmx/GetTransactionDetails", request, new GetTransactionDetailsReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
            // Null is a timeout. An empty recvdata is the Error reply built when the gateway could
            // not be reached, and it carries no XML.
            if (reply == null || reply.recvdata == "")
            {
                return reply;
            }
            XElement data = XElement.Parse(reply.recvdata).Element("transaction");
            if (data != null)
            {
                // Child elements are matched to TransactionDetails properties by name, with case
                // ignored. Elements with no matching property are skipped, and properties with no
                // element keep their empty-string default.
                Gateway.Fill(reply.transaction, data);
            }
            return reply;
        }

        public class GetTransactionDetailsRequest : GatewayRequestBase
        {
            public GetTransactionDetailsRequest(string username, string password, int gateid)
            {
                this.username = username;
                this.password = password;
                this.gateid = gateid;
            }

            public string username { get; set; }
            public string password { get; set; }
            public int gateid { get; set; }
        }

        public class GetTransactionDetailsReply : GatewayReplyBase
        {
            public TransactionDetails transaction = new TransactionDetails();
        }

        /// <summary>
        /// One transaction as the gateway recorded it. Its members are non-null properties, named
        /// as NorlaZa.DeviceTransactionReply's, because callers copy it with
        /// NorlaZa.Converters.FromObjectToDictionary.
        /// </summary>
        public class TransactionDetails
        {
            public string gateid { get; set; } = "";
            public string transtype { get; set; } = "";
            public string amount { get; set; } = "";
            public string approvedamt { get; set; } = "";
            public string approved { get; set; } = "";
            public string authcode { get; set; } = "";
            public string cardtype { get; set; } = "";
            public string last4 { get; set; } = "";
            public string expmonth { get; set; } = "";
            public string expyear { get; set; } = "";
            public string firstname { get; set; } = "";
            public string lastname { get; set; } = "";
        }
    }
}
