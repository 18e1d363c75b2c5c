/*
 * Wraps a remote payment-terminal web service reached by HTTP POST. Each public operation builds a
 * request body from the caller's connect, config or transaction objects, posts it to a path under
 * VPNURL, and copies the reply's response, code and description, plus any fields it extracts, into
 * a reply object. Bodies are built either by string concatenation through HTTPLib helpers or by
 * XmlSerializer, and replies are read back with HTTPLib.XMLExtract, a reply's own FromXML, or
 * XmlSerializer. The device class of the most recent connect request is kept in _DllClass and
 * picks the host, so later calls that carry no device class reuse it. The two async transaction
 * paths post a start request, store the returned guid in ProcessTransactionAsyncInternalReply and
 * hand off to a background loop. That loop polls CheckTransactionStatus about twice a second and
 * reports progress and the final reply through caller callbacks.
 */
using TaldeTo;
using NorlaZa;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace LanbeNix
{
    [Obsolete("Use the newer implementation - PosVpn")]
    public class ElleLio
    {
        /// <summary>
        /// Passed unchanged, together with UsePreconfigProxy, to every HTTPLib.HttpPost call in
        /// this class; it stays null unless the caller assigns a proxy.
        /// </summary>
        public IWebProxy Proxy = null;
        /// <summary>
        /// Handed to HTTPLib.HttpPost next to Proxy on every request; this class never reads it
        /// otherwise.
        /// </summary>
        public bool UsePreconfigProxy = false;

        /// <summary>
        /// Shared between the async start methods and the polling loops. The start methods reset
        /// and fill it, and the loops read its guid on every poll and write exception text into its
        /// description. Starting a second async transaction on the same instance clears the guid
        /// that an earlier loop may still be reading.
        /// </summary>
        public POSVPNProcessTransactionAsyncReply ProcessTransactionAsyncInternalReply = null;
        /// <summary>
        /// The one reply object that ProcessTransaction and ProcessKeyedTransaction return, so a
        /// reference kept from one call is cleared and refilled by the next. The polling loops
        /// replace it with a new object when they receive a final reply.
        /// </summary>
        public DeviceTransactionReply ProcessTransactionInternalReply = null;

        public string Guid = "";

        /// <summary>
        /// Returned only when VPNURLOverride is blank and either no device class is stored or the
        /// stored class is not in the VPNURL table. Classes in the table use their own fixed hosts,
        /// so changing this field or VPNURLTest does not move them.
        /// </summary>
        public string VPNURLLive = "https://live.terminalhub.example/device_driver/";
        public string VPNURLTest = "http://test1.terminalhub.example/";
        /// <summary>
        /// A non-blank value wins over Test and the device class for every operation, because each
        /// operation builds its URL from VPNURL. It needs a trailing slash, since names such as
        /// wsdevice.asmx/Reset are appended to it directly.
        /// </summary>
        public string VPNURLOverride = "";
        /// <summary>
        /// Chooses between the test and live columns of the VPNURL table, and between VPNURLTest
        /// and VPNURLLive as fallbacks.
        /// </summary>
        public bool Test = false;
        /// <summary>
        /// On by default. It makes each operation copy the posted and received text into SendData
        /// and RcvData, and several operations also log the received text.
        /// </summary>
        public bool Debug = true;
        /// <summary>
        /// Like RcvData, it is overwritten by every call that runs with Debug on, including status
        /// polls on background threads, so it holds only the most recent exchange.
        /// </summary>
        public string SendData = "";
        public string RcvData = "";

        /// <summary>
        /// Invoked by Log on whatever thread is running. During async transactions that includes a
        /// thread-pool thread, so it can be called while the caller's own thread is also logging.
        /// </summary>
        public Action<string> LogRoutine = null;

        /// <summary>
        /// Passed as the last argument to every HTTPLib.optionalxml call that builds a request
        /// body; the XmlSerializer-based form requests never use it.
        /// </summary>
        public string IllegalCharacters = "";

        /// <summary>
        /// Resolution order is override first, then the plain Test/Live pair when no device class
        /// is known, then a per-class host. The class is matched after ToUpper, so "Ingenico
        /// RBA-22" and "INGENICO RBA-22" both select the rba22 path. For example, with Test false
        /// and DLLclass "ixdara 5300" the result is the live device_driver_ixdara5300 path. A
        /// class not in the table falls back to VPNURLTest or VPNURLLive.
        /// </summary>
        public string VPNURL
        {
            get
            {
                // A non-blank override short-circuits everything, so the device-class table below
                // is never consulted.
                if (!string.IsNullOrWhiteSpace(VPNURLOverride))
                {
                    return VPNURLOverride;
                }
                else if (string.IsNullOrWhiteSpace(_DllClass))
                {
                    // Reached only when the override is blank, so this always yields VPNURLTest or
                    // VPNURLLive according to Test. For example, a fresh instance with Test false
                    // and no connect call yet returns VPNURLLive.
                    return string.IsNullOrWhiteSpace(VPNURLOverride) ?
                            (Test ? VPNURLTest : VPNURLLive) :
                             VPNURLOverride;
                }
                string s = "";
                if (Test)
                {
                    // ToUpper neither trims nor collapses spaces, and the comparisons are exact.
                    // So "Ixdara  5300" with two spaces matches nothing and falls through to
                    // VPNURLTest.
                    s = _DllClass.ToUpper();
                    if (string.Compare(s, "INGENICO") == 0 ||
                        string.Compare(s, "INGENICO RBA-16") == 0 ||
                        string.Compare(s, "IXDARA") == 0) { return "http://test1.terminalhub.example/"; }
                    else if (string.Compare(s, "INGENICO RBA-22") == 0) { return "http://test2.terminalhub.example/device_driver_rba22/"; }
                    else if (string.Compare(s, "IXDARA 5300") == 0) { return "http://test2.terminalhub.example/device_driver_ixdara5300/"; }
                    else if (string.Compare(s, "RALTEREN") == 0 || string.Compare(s, "RALTEREN") == 0) { return "http://test2.terminalhub.example/device_driver_ralteren/"; }
                    else { return VPNURLTest; }
                }
                else
                {
                    // Same table as the test branch but with live hosts. A class added to only one
                    // branch resolves through the VPNURLLive or VPNURLTest fallback in the other
                    // mode.
                    s = _DllClass.ToUpper();
                    if (string.Compare(s, "INGENICO") == 0 ||
                        string.Compare(s, "INGENICO RBA-16") == 0 ||
                        string.Compare(s, "IXDARA") == 0) { return "https://live.terminalhub.example/device_driver/"; }
                    else if (string.Compare(s, "INGENICO RBA-22") == 0) { return "https://live.terminalhub.example/device_driver_rba22/"; }
                    else if (string.Compare(s, "IXDARA 5300") == 0) { return "https://live.terminalhub.example/device_driver_ixdara5300/"; }
                    else if (string.Compare(s, "RALTEREN") == 0 || string.Compare(s, "RALTEREN") == 0) { return "https://live.terminalhub.example/device_driver_ralteren/"; }
                    else { return VPNURLLive; }
                }
            }
        }

        /// <summary>
        /// Written by DeviceConnectRequest2XML, by each connect-based operation and by the polling
        /// loops; only VPNURL reads it. It is never cleared, so CancelTransaction,
        /// CheckTransactionStatus, the client VPN queries and the form methods use the class of the
        /// most recent connect request. Before any connect request exists, they use the plain
        /// Test/Live pair.
        /// </summary>
        private string _DllClass = "";

        // ----------------------------------------------------------------------------------------
        private string XmlSerializeObject(Object obj)
        {
            // Serializes by the object's runtime type, so a derived request type is written with
            // its own members.
            XmlSerializer xmlserializer = new XmlSerializer(obj.GetType());

            XmlWriterSettings xmlwritersettings = new XmlWriterSettings();
            // Dropping the declaration lets the result be posted as a bare element.
            xmlwritersettings.OmitXmlDeclaration = true;

            StringBuilder stringbuilder = new StringBuilder();

            using (XmlWriter xmlwriter = XmlWriter.Create(stringbuilder, xmlwritersettings))
            {
                XmlSerializerNamespaces xmlnamespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding
                // its default xsi and xsd namespace declarations to the root element.
                xmlnamespaces.Add("", "");
                xmlserializer.Serialize(xmlwriter, obj, xmlnamespaces);

                return stringbuilder.ToString();
            }
        }
        // ----------------------------------------------------------------------------------------
        private object XmlDeserializeObject(string sXml, Type type)
        {
            // Parses the whole string as the given type and returns it as object for the caller to
            // cast. Malformed XML, or a root element that does not fit the type, makes
            // XmlSerializer throw InvalidOperationException, which the form methods catch.
            XmlSerializer xmlserializer = new XmlSerializer(type);
            Object obj = null;

            using (TextReader textreader = new StringReader(sXml))
            {
                obj = xmlserializer.Deserialize(textreader);
            }
            return obj;
        }
        // ----------------------------------------------------------------------------------------
        public string DeviceConnectRequest2XML(DeviceConnectRequest request, bool includeRequest = true)
        {
            // Any call that builds connect XML also changes the host VPNURL returns afterwards,
            // including the nested call made while building transaction bodies.
            _DllClass = request.DLLclass;
            // Elements are concatenated in this order, each through HTTPLib.optionalxml with the
            // value shown as its third argument. autodetect goes through safe_str_to_bool with
            // false as fallback and becomes the text true or false, and a null ssl counts as
            // false. Numeric fields go through ToString, so a port of 0 is passed as the text 0,
            // the same text given as its third argument.
            string xml =
            HTTPLib.optionalxml("autodetect", (HTTPLib.safe_str_to_bool(request.autodetect, false) ? "true" : "false"), "false", true, IllegalCharacters) +
            HTTPLib.optionalxml("baudrate", request.baudrate.ToString(), "-1", true, IllegalCharacters) +
            HTTPLib.optionalxml("configfile", request.configfile, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("DLLclass", request.DLLclass, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("databits", request.databits.ToString(), "-1", true, IllegalCharacters) +
            HTTPLib.optionalxml("parity", request.parity, " ", true, IllegalCharacters) +
            HTTPLib.optionalxml("port", request.port.ToString(), "0", true, IllegalCharacters) +
            HTTPLib.optionalxml("ssl", (request.ssl ?? false ? "true" : "false"), "false", true, IllegalCharacters) +
            HTTPLib.optionalxml("stopbits", request.stopbits.ToString(), "-1", true, IllegalCharacters) +
            HTTPLib.optionalxml("configfile", request.configfile, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("connectiontype", request.connectiontype, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("commport", request.commport, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("flowcontrol", request.flowcontrol, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("productid", request.productid, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vendorid", request.vendorid, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("ip", request.ip, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("mac_address", request.mac_address, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("profile", request.profile, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vpn_id", request.vpn_id, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vpn_password", request.vpn_password, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vpn_username", request.vpn_username, "", true, IllegalCharacters);
            // The fields are wrapped in connectReq. The outer request wrapper is added only for
            // standalone connect calls. ProcessTransactionRequests2XML passes false so it can
            // place connectReq beside transConfig and transRequest inside one request element.
            xml = HTTPLib.xml("connectReq", xml, false);
            if (includeRequest)
            {
                xml = HTTPLib.xml("request", xml, false);
            }
            return xml;
        }
        // ----------------------------------------------------------------------------------------
        public string DeviceCancelTransactionRequest2XML(DeviceCancelTransactionRequest request)
        {
            // A cancel body carries only the transaction guid and the VPN credentials, so the
            // caller must copy the guid from the async start reply into the request.
            string xml =
            HTTPLib.optionalxml("guid", request.guid, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vpn_password", request.vpn_password, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vpn_username", request.vpn_username, "", true, IllegalCharacters);
            return HTTPLib.xml("request", xml, false);
        }
        // ----------------------------------------------------------------------------------------
        private string DeviceTransactionStatusRequest2XML(DeviceTransactionStatusRequest request)
        {
            // Same three fields as the cancel body. The polling loops fill them from
            // ProcessTransactionAsyncInternalReply.guid and the connect request's credentials.
            string xml =
            HTTPLib.optionalxml("guid", request.guid, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vpn_password", request.vpn_password, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("vpn_username", request.vpn_username, "", true, IllegalCharacters);
            return HTTPLib.xml("request", xml, false);
        }
        // ----------------------------------------------------------------------------------------
        private string ProcessTransactionRequests2XML(DeviceConnectRequest connectrequest, DeviceTransactionConfig transactionconfig, DeviceTransactionRequest transactionrequest)
        {
            // The transaction body nests three sections inside one request element, in a fixed
            // order: connectReq, transConfig, transRequest. Building connectReq here also updates
            // _DllClass.
            string xml_connect = DeviceConnectRequest2XML(connectrequest, false);

            // Flag settings go through safe_str_to_bool with false as fallback and are sent as 1
            // or 0, so a missing or unparsable value becomes 0. The two thresholds and the
            // remaining cfg fields are passed as given, with 0.00 and 50.00 as the third argument
            // for the thresholds.
            string xml_config =
            HTTPLib.optionalxml("cfg_PINdebit", HTTPLib.safe_str_to_bool(transactionconfig.cfg_PINdebit, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_contactlessMode", transactionconfig.cfg_contactlessMode, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_credit", HTTPLib.safe_str_to_bool(transactionconfig.cfg_credit, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_emvConnectivityStatus", HTTPLib.safe_str_to_bool(transactionconfig.cfg_emvConnectivityStatus, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_emvEnabled", HTTPLib.safe_str_to_bool(transactionconfig.cfg_emvEnabled, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_emvMerchantDecision", HTTPLib.safe_str_to_bool(transactionconfig.cfg_emvMerchantDecision, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_gift", HTTPLib.safe_str_to_bool(transactionconfig.cfg_gift, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_receipt", HTTPLib.safe_str_to_bool(transactionconfig.cfg_receipt, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_signature", HTTPLib.safe_str_to_bool(transactionconfig.cfg_signature, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_surcharge", HTTPLib.safe_str_to_bool(transactionconfig.cfg_surcharge, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_convenienceFee", HTTPLib.safe_str_to_bool(transactionconfig.cfg_convenienceFee, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_swipeEnabled", HTTPLib.safe_str_to_bool(transactionconfig.cfg_swipeEnabled, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_tip", HTTPLib.safe_str_to_bool(transactionconfig.cfg_tip, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_totals", HTTPLib.safe_str_to_bool(transactionconfig.cfg_totals, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_swipeReceiptThreshold", transactionconfig.cfg_swipeReceiptThreshold, "0.00", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_requireEncryption", HTTPLib.safe_str_to_bool(transactionconfig.cfg_requireEncryption, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_NOCVM_SignatureThreshold", transactionconfig.cfg_NOCVM_SignatureThreshold, "50.00", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_loyalty", transactionconfig.cfg_loyalty, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_cashback", transactionconfig.cfg_cashback, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_swipeEnabled", transactionconfig.cfg_swipeEnabled, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_quickchip", transactionconfig.cfg_quickchip, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_deferredAmount", transactionconfig.cfg_deferredAmount, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_EBT", transactionconfig.cfg_EBT, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_foodstammps", transactionconfig.cfg_FoodStamps, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_WIC", transactionconfig.cfg_WIC, "", true, IllegalCharacters);
            // The config fields are wrapped in transConfig before being joined with the other
            // sections.
            xml_config = HTTPLib.xml("transConfig", xml_config, false);

            // transtype is upper-cased first, so sale and SALE produce the same element. A null
            // transtype throws NullReferenceException, which the calling method catches and
            // reports in the description. Id fields are converted with ToString.
            string xml_request =
            HTTPLib.optionalxml("allow_duplicates", transactionrequest.allow_duplicates, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("amount", transactionrequest.amount, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("clientid", transactionrequest.clientid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("gateid", transactionrequest.gateid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("key", transactionrequest.key, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("password", transactionrequest.password, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("postype", transactionrequest.postype, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("priceid", transactionrequest.priceid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("product", transactionrequest.product, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("siteid", transactionrequest.siteid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("transtype", transactionrequest.transtype.ToUpper(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("username", transactionrequest.username, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("version", transactionrequest.version, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("authcode", transactionrequest.authcode, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("clienttransref", transactionrequest.clienttransref, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("gratuity", transactionrequest.gratuity, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("surcharge", transactionrequest.surcharge, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("conveniencefee", transactionrequest.conveniencefee, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("allow_partial", transactionrequest.allow_partial, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("emvmode", transactionrequest.emvmode, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("company", transactionrequest.company, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("firstname", transactionrequest.firstname, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("lastname", transactionrequest.lastname, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("address", transactionrequest.address, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("city", transactionrequest.city, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("state", transactionrequest.state, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("zip", transactionrequest.zip, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("country", transactionrequest.country, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("phone", transactionrequest.phone, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("email", transactionrequest.email, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("corporatecard", transactionrequest.corporatecard, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("po", transactionrequest.po, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("salestax", transactionrequest.salestax, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("salestaxtype", transactionrequest.salestaxtype, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("clerkname", transactionrequest.clerkname, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("deviceid", transactionrequest.deviceid, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("comment", transactionrequest.comment, "", true, IllegalCharacters);
            // Each industry_specifics entry becomes an element named by its key, appended after
            // the fixed fields and before transRequest is closed. A null collection throws inside
            // the caller's try block.
            foreach (KeyValuePair<string, string> kvp in transactionrequest.industry_specifics)
            {
                xml_request += HTTPLib.optionalxml(kvp.Key, kvp.Value, "", true, IllegalCharacters);
            }
            xml_request = HTTPLib.xml("transRequest", xml_request, false);

            return HTTPLib.xml("request", xml_connect + xml_config + xml_request, false);
        }
        // ----------------------------------------------------------------------------------------
        private string ProcessTransactionRequests2XML(DeviceConnectRequest connectrequest, DeviceKeyedTransactionConfig transactionkeyedconfig, DeviceTransactionRequest transactionrequest)
        {
            // Keyed overload with the same three-section layout, built from
            // DeviceKeyedTransactionConfig. That config adds cvv2, zip and address prompt flags
            // and sends cfg_loyalty as 1 or 0.
            string xml_connect = DeviceConnectRequest2XML(connectrequest, false);

            string xml_keyedconfig =
            HTTPLib.optionalxml("cfg_tip", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_tip, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_credit", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_credit, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_gift", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_gift, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_loyalty", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_loyalty, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_surcharge", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_surcharge, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_convenienceFee", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_convenienceFee, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_totals", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_totals, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_signature", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_signature, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_receipt", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_receipt, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_cvv2prompt", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_cvv2prompt, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_zipprompt", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_zipprompt, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_addressprompt", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_addressprompt, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_swipeReceiptThreshold", transactionkeyedconfig.cfg_swipeReceiptThreshold, "0.00", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_requireEncryption", HTTPLib.safe_str_to_bool(transactionkeyedconfig.cfg_requireEncryption, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_NOCVM_SignatureThreshold", transactionkeyedconfig.cfg_NOCVM_SignatureThreshold, "50.00", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_EBT", transactionkeyedconfig.cfg_EBT, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_foodstammps", transactionkeyedconfig.cfg_FoodStamps, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("cfg_WIC", transactionkeyedconfig.cfg_WIC, "", true, IllegalCharacters);
            xml_keyedconfig = HTTPLib.xml("transConfig", xml_keyedconfig, false);

            // Unlike the card-present body, allow_duplicates is turned into 1 or 0 here, and
            // company and comment are not sent.
            string xml_request =
            HTTPLib.optionalxml("allow_duplicates", HTTPLib.safe_str_to_bool(transactionrequest.allow_duplicates, false) ? "1" : "0", "", true, IllegalCharacters) +
            HTTPLib.optionalxml("amount", transactionrequest.amount, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("clientid", transactionrequest.clientid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("gateid", transactionrequest.gateid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("key", transactionrequest.key, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("password", transactionrequest.password, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("postype", transactionrequest.postype, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("priceid", transactionrequest.priceid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("product", transactionrequest.product, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("siteid", transactionrequest.siteid.ToString(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("transtype", transactionrequest.transtype.ToUpper(), "", true, IllegalCharacters) +
            HTTPLib.optionalxml("username", transactionrequest.username, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("version", transactionrequest.version, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("authcode", transactionrequest.authcode, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("clienttransref", transactionrequest.clienttransref, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("gratuity", transactionrequest.gratuity, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("surcharge", transactionrequest.surcharge, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("conveniencefee", transactionrequest.conveniencefee, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("allow_partial", transactionrequest.allow_partial, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("emvmode", transactionrequest.emvmode, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("firstname", transactionrequest.firstname, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("lastname", transactionrequest.lastname, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("address", transactionrequest.address, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("city", transactionrequest.city, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("state", transactionrequest.state, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("zip", transactionrequest.zip, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("country", transactionrequest.country, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("phone", transactionrequest.phone, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("email", transactionrequest.email, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("corporatecard", transactionrequest.corporatecard, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("po", transactionrequest.po, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("salestax", transactionrequest.salestax, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("salestaxtype", transactionrequest.salestaxtype, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("clerkname", transactionrequest.clerkname, "", true, IllegalCharacters) +
            HTTPLib.optionalxml("deviceid", transactionrequest.deviceid, "", true, IllegalCharacters);
            // Industry-specific pairs are appended here the same way as in the card-present body.
            foreach (KeyValuePair<string, string> kvp in transactionrequest.industry_specifics)
            {
                xml_request += HTTPLib.optionalxml(kvp.Key, kvp.Value, "", true, IllegalCharacters);
            }
            xml_request = HTTPLib.xml("transRequest", xml_request, false);

            return HTTPLib.xml("request", xml_connect + xml_keyedconfig + xml_request, false);
        }
        // ----------------------------------------------------------------------------------------
        private DeviceTransactionReply DeviceTransactionStatusReply2POSVPNTransactionStatusReply(DeviceTransactionStatusReply statusreply)
        {
            // Copies the status reply field by field into a new DeviceTransactionReply. The
            // polling loops store the result in ProcessTransactionInternalReply, so the object the
            // result callback gets is a new instance, not the one an earlier synchronous call
            // returned. A field added to both reply types is lost unless it is also copied here.
            DeviceTransactionReply reply = new DeviceTransactionReply()
            {
                response = statusreply.response,
                responsecode = statusreply.responsecode,
                description = statusreply.description,
                responseurl = statusreply.responseurl,
                approved = statusreply.approved,
                authcode = statusreply.authcode,
                cvv2reply = statusreply.cvv2reply,
                avsreply = statusreply.avsreply,
                gateid = statusreply.gateid,
                bankid = statusreply.bankid,
                corporatecardindicator = statusreply.corporatecardindicator,
                invoiceno = statusreply.invoiceno,
                firstname = statusreply.firstname,
                lastname = statusreply.lastname,
                cardtype = statusreply.cardtype,
                first6 = statusreply.first6,
                last4 = statusreply.last4,
                expmonth = statusreply.expmonth,
                expyear = statusreply.expyear,
                processor_token = statusreply.processor_token,
                approvedhsaamt = statusreply.approvedhsaamt,
                approvedamt = statusreply.approvedamt,
                bal = statusreply.bal,
                keyed = statusreply.keyed,
                pindebit = statusreply.pindebit,
                tip = statusreply.tip,
                cashback = statusreply.cashback,
                surcharge = statusreply.surcharge,
                conveniencefee = statusreply.conveniencefee,
                conveniencefee_label = statusreply.conveniencefee_label,
                entrymode = statusreply.entrymode,
                signaturestatus = statusreply.signaturestatus,
                receiptstatus = statusreply.receiptstatus
            };
            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public void DeviceTransactionStatusReplyClear(DeviceTransactionStatusReply reply)
        {
            // Resets every card and amount field, with approved set to E and the fee label set to
            // its display text. response, responsecode, description and responseurl are left as
            // they were, so callers set those separately.
            reply.approved = "E";
            reply.authcode = "";
            reply.cvv2reply = "";
            reply.avsreply = "";
            reply.gateid = "";
            reply.bankid = "";
            reply.corporatecardindicator = "";
            reply.invoiceno = "";
            reply.firstname = "";
            reply.lastname = "";
            reply.cardtype = "";
            reply.first6 = "";
            reply.last4 = "";
            reply.expmonth = "";
            reply.expyear = "";
            reply.processor_token = "";
            reply.approvedhsaamt = "";
            reply.approvedamt = "";
            reply.bal = "";
            reply.keyed = "";
            reply.pindebit = "";
            reply.tip = "";
            reply.cashback = "";
            reply.entrymode = "";
            reply.signaturestatus = "";
            reply.receiptstatus = "";
            reply.surcharge = "";
            reply.conveniencefee = "";
            reply.conveniencefee_label = "Convenience Fee:";
        }
        // ----------------------------------------------------------------------------------------
        public void XML2DeviceTransactionStatusReply(string xml, DeviceTransactionStatusReply reply)
        {
            // After the clear, each field is read with an empty-string default. response,
            // responsecode and description are not read from the XML; CheckTransactionStatus
            // copies them from the HTTP reply before calling this.
            DeviceTransactionStatusReplyClear(reply);
            reply.approved = HTTPLib.XMLExtract(xml, "approved", "");
            reply.authcode = HTTPLib.XMLExtract(xml, "authcode", "");
            reply.cvv2reply = HTTPLib.XMLExtract(xml, "cvv2reply", "");
            reply.avsreply = HTTPLib.XMLExtract(xml, "avsreply", "");
            reply.gateid = HTTPLib.XMLExtract(xml, "gateid", "");
            reply.bankid = HTTPLib.XMLExtract(xml, "bankid", "");
            reply.corporatecardindicator = HTTPLib.XMLExtract(xml, "corporatecardindicator", "");
            reply.invoiceno = HTTPLib.XMLExtract(xml, "invoiceno", "");
            reply.firstname = HTTPLib.XMLExtract(xml, "firstname", "");
            reply.lastname = HTTPLib.XMLExtract(xml, "lastname", "");
            reply.cardtype = HTTPLib.XMLExtract(xml, "cardtype", "");
            reply.first6 = HTTPLib.XMLExtract(xml, "first6", "");
            reply.last4 = HTTPLib.XMLExtract(xml, "last4", "");
            reply.expmonth = HTTPLib.XMLExtract(xml, "expmonth", "");
            reply.expyear = HTTPLib.XMLExtract(xml, "expyear", "");
            reply.processor_token = HTTPLib.XMLExtract(xml, "processor_token", "");
            reply.approvedhsaamt = HTTPLib.XMLExtract(xml, "approvedhsaamt", "");
            reply.approvedamt = HTTPLib.XMLExtract(xml, "approvedamt", "");
            reply.bal = HTTPLib.XMLExtract(xml, "bal", "");
            reply.keyed = HTTPLib.XMLExtract(xml, "keyed", "");
            reply.pindebit = HTTPLib.XMLExtract(xml, "pindebit", "");
            reply.tip = HTTPLib.XMLExtract(xml, "tip", "");
            reply.cashback = HTTPLib.XMLExtract(xml, "cashback", "");
            reply.entrymode = HTTPLib.XMLExtract(xml, "entrymode", "");
            reply.signaturestatus = HTTPLib.XMLExtract(xml, "signaturestatus", "");
            reply.receiptstatus = HTTPLib.XMLExtract(xml, "receiptstatus", "");
            reply.surcharge = HTTPLib.XMLExtract(xml, "surcharge", "");
            reply.conveniencefee = HTTPLib.XMLExtract(xml, "conveniencefee", "");
            reply.conveniencefee_label = HTTPLib.XMLExtract(xml, "conveniencefee_label", "");
        }
        // ----------------------------------------------------------------------------------------
        public void DeviceTransactionReplyClear(DeviceTransactionReply reply)
        {
            // Same reset as for status replies, applied to the shared transaction reply at the
            // start of each synchronous transaction. Because response, code, description and
            // responseurl are untouched, they still hold the previous call's values until the new
            // HTTP reply arrives or an exception overwrites the description.
            reply.approved = "E";
            reply.authcode = "";
            reply.cvv2reply = "";
            reply.avsreply = "";
            reply.gateid = "";
            reply.bankid = "";
            reply.corporatecardindicator = "";
            reply.invoiceno = "";
            reply.firstname = "";
            reply.lastname = "";
            reply.cardtype = "";
            reply.first6 = "";
            reply.last4 = "";
            reply.expmonth = "";
            reply.expyear = "";
            reply.processor_token = "";
            reply.approvedhsaamt = "";
            reply.approvedamt = "";
            reply.bal = "";
            reply.keyed = "";
            reply.pindebit = "";
            reply.tip = "";
            reply.cashback = "";
            reply.surcharge = "";
            reply.conveniencefee = "";
            reply.conveniencefee_label = "Convenience Fee:";
            reply.entrymode = "";
            reply.signaturestatus = "";
            reply.receiptstatus = "";
        }
        // ----------------------------------------------------------------------------------------
        public void XML2DeviceTransactionReply(string xml, DeviceTransactionReply reply)
        {
            // Called only after a non-error response, once response, responsecode, description and
            // responseurl have been copied from the HTTP reply. This method leaves those four
            // alone and fills the card and amount fields.
            DeviceTransactionReplyClear(reply);
            reply.approved = HTTPLib.XMLExtract(xml, "approved", "");
            reply.authcode = HTTPLib.XMLExtract(xml, "authcode", "");
            reply.cvv2reply = HTTPLib.XMLExtract(xml, "cvv2reply", "");
            reply.avsreply = HTTPLib.XMLExtract(xml, "avsreply", "");
            reply.gateid = HTTPLib.XMLExtract(xml, "gateid", "");
            reply.bankid = HTTPLib.XMLExtract(xml, "bankid", "");
            reply.corporatecardindicator = HTTPLib.XMLExtract(xml, "corporatecardindicator", "");
            reply.invoiceno = HTTPLib.XMLExtract(xml, "invoiceno", "");
            reply.firstname = HTTPLib.XMLExtract(xml, "firstname", "");
            reply.lastname = HTTPLib.XMLExtract(xml, "lastname", "");
            reply.cardtype = HTTPLib.XMLExtract(xml, "cardtype", "");
            reply.first6 = HTTPLib.XMLExtract(xml, "first6", "");
            reply.last4 = HTTPLib.XMLExtract(xml, "last4", "");
            reply.expmonth = HTTPLib.XMLExtract(xml, "expmonth", "");
            reply.expyear = HTTPLib.XMLExtract(xml, "expyear", "");
            reply.processor_token = HTTPLib.XMLExtract(xml, "processor_token", "");
            reply.approvedhsaamt = HTTPLib.XMLExtract(xml, "approvedhsaamt", "");
            reply.approvedamt = HTTPLib.XMLExtract(xml, "approvedamt", "");
            reply.bal = HTTPLib.XMLExtract(xml, "bal", "");
            reply.keyed = HTTPLib.XMLExtract(xml, "keyed", "");
            reply.pindebit = HTTPLib.XMLExtract(xml, "pindebit", "");
            reply.tip = HTTPLib.XMLExtract(xml, "tip", "");
            reply.cashback = HTTPLib.XMLExtract(xml, "cashback", "");
            reply.surcharge = HTTPLib.XMLExtract(xml, "surcharge", "");
            reply.conveniencefee = HTTPLib.XMLExtract(xml, "conveniencefee", "");
            reply.conveniencefee_label = HTTPLib.XMLExtract(xml, "conveniencefee_label", "");
            reply.entrymode = HTTPLib.XMLExtract(xml, "entrymode", "");
            reply.signaturestatus = HTTPLib.XMLExtract(xml, "signaturestatus", "");
            reply.receiptstatus = HTTPLib.XMLExtract(xml, "receiptstatus", "");
        }
        // ----------------------------------------------------------------------------------------
        public void XML2POSVPNProcessTransactionAsyncReply(string xml, POSVPNProcessTransactionAsyncReply reply)
        {
            // The clear runs first, so values copied in from the HTTP reply beforehand are erased.
            // response, responsecode and description are then read from the XML with the
            // just-cleared empty strings as fallbacks. Empty or null XML leaves all four fields
            // empty, including the guid the polling loop sends.
            POSVPNProcessTransactionAsyncReplyClear(reply);
            if (!string.IsNullOrEmpty(xml))
            {
                reply.response = HTTPLib.XMLExtract(xml, "response", reply.response);
                reply.responsecode = HTTPLib.XMLExtract(xml, "responsecode", reply.responsecode);
                reply.description = HTTPLib.XMLExtract(xml, "description", reply.description);
                reply.guid = HTTPLib.XMLExtract(xml, "guid", "");
            }
        }
        // ----------------------------------------------------------------------------------------
        public void POSVPNProcessTransactionAsyncReplyClear(POSVPNProcessTransactionAsyncReply reply)
        {
            // The async start methods call this before copying in a new HTTP reply, so a guid from
            // an earlier transaction does not carry over.
            reply.response = "";
            reply.responsecode = "";
            reply.description = "";
            reply.guid = "";
        }
        // ----------------------------------------------------------------------------------------
        public void Log(string status)
        {
            // Logging is optional: with no routine set, every Log call does nothing.
            if (LogRoutine != null)
            {
                LogRoutine(status);
            }
        }
        // ----------------------------------------------------------------------------------------
        public DeviceConnectTestReply ConnectTest(DeviceConnectRequest request, int timeout = 0)
        {
            Log("TaldeTo.POSVPNLib.ConnectTest");
            DeviceConnectTestReply reply = new DeviceConnectTestReply();

            try
            {
                // Set before VPNURL is read, so the host matches this request's device class;
                // DeviceConnectRequest2XML then stores the same value again.
                _DllClass = request.DLLclass;
                string url = VPNURL + "wsdevice.asmx/ConnectTest";
                string xml = DeviceConnectRequest2XML(request, true);
                // A timeout of 0 selects 60, the default for the connect, cancel, status, client
                // VPN and form calls; transaction calls default to 600 instead.
                if (timeout == 0)
                {
                    timeout = 60;
                }
                Log("Posting to " + url);
                // Of the returned HttpPostReply, this class reads response, responsecode,
                // description, responseurl, senddata and recvdata.
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                reply.responseurl = rep.responseurl;
                // The response is trimmed and upper-cased before the check, so Error, error and
                // padded forms all skip extraction. Any other text, including an empty one, goes
                // on to read deviceMake and deviceModel from the received XML. A null response
                // throws and ends in the catch.
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = rep.recvdata;
                    reply.devicemake = HTTPLib.XMLExtract(xml_reply, "deviceMake", "");
                    reply.devicemodel = HTTPLib.XMLExtract(xml_reply, "deviceModel", "");
                }
                Log("Reply = " + reply.response + " : " + reply.description + " : " + reply.devicemake + " : " + reply.devicemodel);
            }
            catch (Exception e)
            {
                // On an exception only the description is set here; response and responsecode keep
                // whatever the try block had assigned before it threw, or the values the reply was
                // constructed with.
                reply.description = e.Message;
                Log("Exception : " + reply.description);
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public DeviceConnectReply Reset(DeviceConnectRequest request, int timeout = 0)
        {
            Log("TaldeTo.POSVPNLib.Reset");
            DeviceConnectReply reply = new DeviceConnectReply();

            try
            {
                _DllClass = request.DLLclass;
                // Same flow as ConnectTest, posted to the Reset endpoint. The reply is a
                // DeviceConnectReply, whose deviceMake and deviceModel fields take the place of
                // ConnectTest's devicemake and devicemodel.
                string url = VPNURL + "wsdevice.asmx/Reset";
                string xml = DeviceConnectRequest2XML(request, true);
                if (timeout == 0)
                {
                    timeout = 60;
                }
                Log("Posting to " + url);
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = rep.recvdata;
                    reply.deviceMake = HTTPLib.XMLExtract(xml_reply, "deviceMake", "");
                    reply.deviceModel = HTTPLib.XMLExtract(xml_reply, "deviceModel", "");
                }
                Log("Reply = " + reply.response + " : " + reply.description + " : " + reply.deviceMake + " : " + reply.deviceModel);
            }
            catch (Exception e)
            {
                reply.description = e.Message;
                Log("Exception : " + reply.description);
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public DeviceConnectReply Reboot(DeviceConnectRequest request, int timeout = 0)
        {
            Log("TaldeTo.POSVPNLib.Reboot");
            DeviceConnectReply reply = new DeviceConnectReply();

            try
            {
                _DllClass = request.DLLclass;
                // Same flow as Reset, posted to the Reboot endpoint.
                string url = VPNURL + "wsdevice.asmx/Reboot";
                string xml = DeviceConnectRequest2XML(request, true);
                if (timeout == 0)
                {
                    timeout = 60;
                }
                Log("Posting to " + url);
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = rep.recvdata;
                    reply.deviceMake = HTTPLib.XMLExtract(xml_reply, "deviceMake", "");
                    reply.deviceModel = HTTPLib.XMLExtract(xml_reply, "deviceModel", "");
                }
                Log("Reply = " + reply.response + " : " + reply.description + " : " + reply.deviceMake + " : " + reply.deviceModel);
            }
            catch (Exception e)
            {
                reply.description = e.Message;
                Log("Exception : " + reply.description);
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public DeviceTransactionReply ProcessTransaction(DeviceConnectRequest connectrequest, DeviceTransactionConfig transactionconfig, DeviceTransactionRequest transactionrequest, int Timeout = 0)
        {
            Log("TaldeTo.POSVPNLib.ProcessTransaction");
            // Created on first use, here and in the async start methods. After a polling loop has
            // delivered a final reply, this field points to the new object that loop created.
            if (ProcessTransactionInternalReply == null)
            {
                ProcessTransactionInternalReply = new DeviceTransactionReply();
            }
            DeviceTransactionReplyClear(ProcessTransactionInternalReply);
            DeviceConnectRequest mconnectrequest = new DeviceConnectRequest(connectrequest);
            DeviceTransactionConfig mtransactionconfig = new DeviceTransactionConfig(transactionconfig);
            DeviceTransactionRequest mtransactionrequest = new DeviceTransactionRequest(transactionrequest);

            try
            {
                // The host depends on the class stored here, so this assignment has to come before
                // VPNURL is read below.
                _DllClass = connectrequest.DLLclass;

                string url = VPNURL + "wsdevice.asmx/ProcessTransaction";
                // Transaction calls default to 600, ten times the 60 used by the connect, status
                // and cancel calls.
                if (Timeout == 0)
                {
                    Timeout = 600;
                }
                string xml = ProcessTransactionRequests2XML(connectrequest, transactionconfig, transactionrequest);
                Log("Posting to " + url);
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                // These four fields are set from the HTTP reply before parsing, because
                // XML2DeviceTransactionReply never reads them from the XML.
                ProcessTransactionInternalReply.response = rep.response;
                ProcessTransactionInternalReply.responsecode = rep.responsecode;
                ProcessTransactionInternalReply.description = rep.description;
                ProcessTransactionInternalReply.responseurl = rep.responseurl;
                // Card and amount fields are parsed only for non-error replies. On Error the reply
                // keeps the empty values from the clear above, with approved set to E.
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = rep.recvdata;
                    XML2DeviceTransactionReply(xml_reply, ProcessTransactionInternalReply);
                }
                Log("Reply = " + ProcessTransactionInternalReply.response + " : " + ProcessTransactionInternalReply.description);
            }
            catch (Exception e)
            {
                // If the post or parsing throws, the description carries the exception message.
                // response and responsecode may still hold the previous transaction's values,
                // because the clear above does not reset them.
                ProcessTransactionInternalReply.description = e.Message;
                Log("Exception : " + ProcessTransactionInternalReply.description);
            }
            return ProcessTransactionInternalReply;
        }
        // ----------------------------------------------------------------------------------------
        public DeviceTransactionReply ProcessKeyedTransaction(DeviceConnectRequest connectrequest, DeviceKeyedTransactionConfig transactionkeyedconfig, DeviceTransactionRequest transactionrequest, int Timeout = 0)
        {
            Log("TaldeTo.POSVPNLib.ProcessKeyedTransaction");
            if (ProcessTransactionInternalReply == null)
            {
                ProcessTransactionInternalReply = new DeviceTransactionReply();
            }
            DeviceTransactionReplyClear(ProcessTransactionInternalReply);

            try
            {
                _DllClass = connectrequest.DLLclass;
                // Same sequence as ProcessTransaction, posted to the keyed endpoint with a body
                // built from DeviceKeyedTransactionConfig.
                string url = VPNURL + "wsdevice.asmx/ProcessKeyedTransaction";
                if (Timeout == 0)
                {
                    Timeout = 600;
                }
                string xml = ProcessTransactionRequests2XML(connectrequest, transactionkeyedconfig, transactionrequest);
                Log("Posting to " + url);
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                ProcessTransactionInternalReply.response = rep.response;
                ProcessTransactionInternalReply.responsecode = rep.responsecode;
                ProcessTransactionInternalReply.description = rep.description;
                ProcessTransactionInternalReply.responseurl = rep.responseurl;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = rep.recvdata;
                    XML2DeviceTransactionReply(xml_reply, ProcessTransactionInternalReply);
                }
                Log("Reply = " + ProcessTransactionInternalReply.response + " : " + ProcessTransactionInternalReply.description);
            }
            catch (Exception e)
            {
                ProcessTransactionInternalReply.description = e.Message;
                Log("Exception : " + ProcessTransactionInternalReply.description);
            }
            return ProcessTransactionInternalReply;
        }
        // ----------------------------------------------------------------------------------------
        private void CheckTransactionStatusInternal(DeviceConnectRequest connectRequest, DateTime endTime, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            // The full System.Diagnostics name is needed because the instance field Debug hides
            // the class name inside this class. The assert only takes effect in debug builds, and
            // ProcessTransactionInternal already checks the callback for null before starting this
            // loop.
            System.Diagnostics.Debug.Assert(replyCallback != null, "replyCallback cannot be null");

            Log("TaldeTo.POSVPNLib.CheckTransactionStatusInternal");
            try
            {
                System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: Starting.");
                _DllClass = connectRequest.DLLclass;
                // An empty response marks the shared reply as unfinished; the check after the loop
                // relies on it to detect a timeout.
                ProcessTransactionInternalReply.response = string.Empty;
                Log("Entering CheckTransactionStatus Loop : until " + endTime.ToLongTimeString());
                // A do-while, so at least one status request is sent even if endTime has already
                // passed when this thread starts, for example when the start POST used up the
                // whole timeout.
                do
                {
                    System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: CheckTransactionStatus.");
                    // Each pass builds a fresh request from the guid currently stored in the
                    // shared async reply, so the loop follows any change to that guid.
                    DeviceTransactionStatusRequest checkStatusRequest = new DeviceTransactionStatusRequest()
                    {
                        guid = ProcessTransactionAsyncInternalReply.guid,
                        vpn_username = connectRequest.vpn_username,
                        vpn_password = connectRequest.vpn_password
                    };

                    // No timeout is passed, so each poll uses CheckTransactionStatus's default of
                    // 60.
                    DeviceTransactionStatusReply checkStatusReply = CheckTransactionStatus(checkStatusRequest);
                    // Polling continues on any response containing STATUS, and on a FAIL whose
                    // description mentions a cancel but not CUSTOMER CANCELLED. For example,
                    // Status with "Insert card" keeps polling and Fail with "Cancel pending" keeps
                    // polling. Fail with "Customer Cancelled", or any reply containing neither
                    // STATUS nor FAIL, ends the loop.
                    if (checkStatusReply.response.ToUpper().Contains("STATUS") ||
                        (checkStatusReply.response.ToUpper().Contains("FAIL") && checkStatusReply.description.ToUpper().Contains("CANCEL") && !checkStatusReply.description.ToUpper().Contains("CUSTOMER CANCELLED")))
                    {
                        if (statusCallback != null)
                        {
                            Log("Executing StatusCallback(" + checkStatusReply.description + ")");
                            System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: Invoking statusReply.");
                            statusCallback(checkStatusReply.description);
                        }

                        System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: Waiting 500 ms.");
                        // The half-second wait comes on top of the status request's own duration,
                        // so polls happen at most about twice a second.
                        Thread.Sleep(500);
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: Invoking replyCallback.");
                        Log("CheckTransactionStatus returned " + checkStatusReply.response + " : " + checkStatusReply.description);
                        Log("Handling reply as either a Transaction Response or a Successful Transaction Cancellation");
                        Log("This will end the CheckTransactionStatus Loop");

                        // The final status is copied into a new reply object, which replaces the
                        // shared field before the callback runs. The callback and later readers of
                        // ProcessTransactionInternalReply therefore see the same instance.
                        ProcessTransactionInternalReply = DeviceTransactionStatusReply2POSVPNTransactionStatusReply(checkStatusReply);
                        Log("Executing ReplyCallBack(" + ProcessTransactionInternalReply.response + " : " + ProcessTransactionInternalReply.description);
                        replyCallback(ProcessTransactionInternalReply);
                        // Leaving through break skips the deadline test. The timeout block below
                        // leaves the reply alone as long as the server's response text is
                        // non-empty.
                        break;
                    }
                } while (DateTime.Now <= endTime);
                Log("Exiting CheckTransactionStatus Loop");
                // On timeout the shared reply is marked as an error with code 2 and approved U.
                // replyCallback is not called in this case, so the timeout is visible only through
                // ProcessTransactionInternalReply.
                if (ProcessTransactionInternalReply.response == string.Empty)
                {
                    System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: Exiting due to the timeout.");
                    ProcessTransactionInternalReply.response = "Error";
                    ProcessTransactionInternalReply.responsecode = "2";
                    ProcessTransactionInternalReply.description = "Timeout waiting for transaction to complete";
                    ProcessTransactionInternalReply.approved = "U";
                    Log("CheckTransactionStatus Loop Timed Out");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: Exception: " + ex);
                // Exceptions, including ones thrown by the callbacks, are written to the async
                // start reply's description rather than the transaction reply, and no further
                // callback is made.
                ProcessTransactionAsyncInternalReply.description = "Exception in CheckTransactionStatusInternal : " + ex.Message;
                Log("Exception : " + ProcessTransactionAsyncInternalReply.description);
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("CheckTransactionStatusInternal: Finished.");
            }
        }
        // ----------------------------------------------------------------------------------------
        private void CheckKeyedTransactionStatusInternal(object state)
        {
            Log("TaldeTo.POSVPNLib.CheckKeyedTransactionStatusInternal");
            try
            {
                // The state array must hold six entries in this order: connect request, keyed
                // config, transaction request, end time, result callback, status callback. This
                // matches the array built in ProcessKeyedTransactionInternal; any other order or a
                // shorter array throws on these casts and lands in the catch.
                object[] oState = state as object[];
                DeviceConnectRequest connectConfig = (DeviceConnectRequest)oState[0];
                _DllClass = connectConfig.DLLclass;
                DeviceKeyedTransactionConfig keyedConfig = (DeviceKeyedTransactionConfig)oState[1];
                DeviceTransactionRequest request = (DeviceTransactionRequest)oState[2];
                DateTime endTime = (DateTime)oState[3];
                Action<DeviceTransactionReply> replyCallback = (Action<DeviceTransactionReply>)oState[4];
                Action<string> statusCallback = (Action<string>)oState[5];

                string Status = "";

                // Unlike the card-present loop, this one tests its condition before the first
                // poll. It ends only when the shared reply gets a non-empty response or the
                // deadline passes, so a final reply with an empty response would be polled again.
                ProcessTransactionInternalReply.response = "";
                while (ProcessTransactionInternalReply.response == "" && DateTime.Now <= endTime)
                {
                    DeviceTransactionStatusRequest checkStatusRequest = new DeviceTransactionStatusRequest();
                    checkStatusRequest.guid = ProcessTransactionAsyncInternalReply.guid;
                    checkStatusRequest.vpn_username = connectConfig.vpn_username;
                    checkStatusRequest.vpn_password = connectConfig.vpn_password;
                    // Like the other loop, each poll uses CheckTransactionStatus's default timeout
                    // of 60.
                    DeviceTransactionStatusReply checkStatusReply = CheckTransactionStatus(checkStatusRequest);
                    // Here any FAIL whose description mentions a cancel keeps polling, unless the
                    // cancel was made by the customer.
                    if (checkStatusReply.response.ToUpper().Contains("STATUS") ||
                        (checkStatusReply.response.ToUpper().Contains("FAIL") && checkStatusReply.description.ToUpper().Contains("CANCEL") && !checkStatusReply.description.ToUpper().Contains("CUSTOMER CANCELLED")))
                    {
                        Log("CheckTransactionStatus returned STATUS");
                        if (statusCallback != null)
                        {
                            Log("Executing StatusCallback");
                            statusCallback(checkStatusReply.description);
                        }
                        else
                        {
                            Log("StatusCallback not defined");
                        }
                        Status = checkStatusReply.description;
                        Thread.Sleep(500);
                    }
                    else
                    {
                        Log("CheckTransactionStatus returned " + checkStatusReply.response + " : " + checkStatusReply.description);
                        // The converted final reply replaces the shared field, and its non-empty
                        // response is what stops the while loop at the next test.
                        ProcessTransactionInternalReply = DeviceTransactionStatusReply2POSVPNTransactionStatusReply(checkStatusReply);
                        // The null check is kept here even though ProcessKeyedTransactionInternal
                        // starts this loop only when a result callback was given.
                        if (replyCallback != null)
                        {
                            Log("Executing ReplyCallBack");
                            replyCallback(ProcessTransactionInternalReply);
                        }
                        else
                        {
                            Log("ReplyCallBack not defined");
                        }
                    }
                }
                // Same timeout marking as the card-present loop, and again no callback is made for
                // it.
                if (ProcessTransactionInternalReply.response == "")
                {
                    ProcessTransactionInternalReply.response = "Error";
                    ProcessTransactionInternalReply.responsecode = "2";
                    ProcessTransactionInternalReply.description = "Timeout waiting for transaction to complete";
                    ProcessTransactionInternalReply.approved = "U";
                }
            }
            catch (Exception e)
            {
                // As in the other loop, an exception ends polling and is reported only through the
                // async start reply's description.
                ProcessTransactionAsyncInternalReply.description = "Exception in CheckTransactionStatusInternal : " + e.Message;
                Log("Exception : " + ProcessTransactionAsyncInternalReply.description);
            }
        }
        // ----------------------------------------------------------------------------------------
        private void ProcessTransactionInternal(DeviceConnectRequest connectionrequest, DeviceTransactionConfig transactionconfig, DeviceTransactionRequest transactionrequest, int Timeout, Action<DeviceTransactionReply> resultcallback, Action<string> statuscallback)
        {
            try
            {
                Log("TaldeTo.POSVPNLib.ProcessTransactionInternal");
                _DllClass = connectionrequest.DLLclass;
                // Created on first use. Clearing the guid at once means any loop still running
                // from an earlier transaction reads an empty guid from here on.
                if (ProcessTransactionAsyncInternalReply == null) ProcessTransactionAsyncInternalReply = new POSVPNProcessTransactionAsyncReply();
                ProcessTransactionAsyncInternalReply.guid = string.Empty;
                // The status callback runs synchronously on the caller's thread before the POST,
                // so a slow callback delays the request.
                if (statuscallback != null) statuscallback("Starting Transaction");
                string url = VPNURL + "wsdevice.asmx/ProcessTransactionAsync";
                if (Timeout == 0) Timeout = 600;
                // The deadline is fixed before the POST, so the start request's own duration
                // counts against the polling time. With Timeout 0, endTime is 600 seconds from
                // now, and a POST that takes 20 seconds leaves the loop about 580.
                DateTime endTime = DateTime.Now.AddSeconds(Timeout); // 10 minute transaction timeout
                string xml = ProcessTransactionRequests2XML(connectionrequest, transactionconfig, transactionrequest);
                Log("Post To " + url);
                // The start POST is synchronous: this method, and ProcessTransactionAsync with it,
                // returns only after the server answers. Only the status polling runs in the
                // background.
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                // The polling loop writes to ProcessTransactionInternalReply as soon as it starts,
                // so the object must exist before the loop is launched.
                if (ProcessTransactionInternalReply == null) ProcessTransactionInternalReply = new DeviceTransactionReply();
                POSVPNProcessTransactionAsyncReplyClear(ProcessTransactionAsyncInternalReply);
                ProcessTransactionAsyncInternalReply.response = rep.response;
                ProcessTransactionAsyncInternalReply.responsecode = rep.responsecode;
                ProcessTransactionAsyncInternalReply.description = rep.description;
                // Compared trimmed and case-insensitively, which treats the same texts as errors
                // as the ToUpper checks elsewhere.
                if (!rep.response.Trim().Equals("Error", StringComparison.OrdinalIgnoreCase))
                {
                    // This fills the guid that the polling loop sends on every status request.
                    XML2POSVPNProcessTransactionAsyncReply(rep.recvdata, ProcessTransactionAsyncInternalReply);
                    if (resultcallback != null)
                    {
                        Log("Starting CheckTransactionStatusInternal loop");
                        // Task.Run starts the loop on the thread pool and the returned task is not
                        // kept, so the caller learns the outcome only through the callbacks or the
                        // shared reply fields.
                        Task.Run(() => CheckTransactionStatusInternal(connectionrequest, endTime, resultcallback, statuscallback));
                    }
                    else
                    {
                        // Without a result callback the transaction is started but never polled.
                        // The guid is still available in ProcessTransactionAsyncInternalReply for
                        // a direct CheckTransactionStatus or CancelTransaction call.
                        Log("ResultCallBack not defined, status check loop is not started");
                    }
                }
                else
                {
                    // On an Error start reply the status callback receives the server's
                    // description, and no result callback is made.
                    if (statuscallback != null)
                    {
                        Log("Executing StatusCallBack");
                        statuscallback(rep.description);
                    }
                    else
                    {
                        Log("StatusCallBack not defined");
                    }
                }
            }
            catch (Exception e)
            {
                ProcessTransactionAsyncInternalReply.description = "Exception in ProcessTransactionInternal : " + e.Message;
                Log("Exception : " + ProcessTransactionAsyncInternalReply.description);
                // Exceptions reach the caller only as text passed to the status callback, when one
                // was given.
                if (statuscallback != null)
                {
                    statuscallback(ProcessTransactionAsyncInternalReply.description);
                }
            }
        }
        // ----------------------------------------------------------------------------------------
        private void ProcessKeyedTransactionInternal(DeviceConnectRequest connectionrequest, DeviceKeyedTransactionConfig transactionkeyedconfig, DeviceTransactionRequest transactionrequest, int Timeout, Action<DeviceTransactionReply> resultcallback, Action<string> statuscallback)
        {
            try
            {
                Log("TaldeTo.POSVPNLib.ProcessKeyedTransactionInternal");
                _DllClass = connectionrequest.DLLclass;
                if (ProcessTransactionAsyncInternalReply == null) ProcessTransactionAsyncInternalReply = new POSVPNProcessTransactionAsyncReply();
                ProcessTransactionAsyncInternalReply.guid = string.Empty;
                if (statuscallback != null) statuscallback("Starting Transaction");
                string url = VPNURL + "wsdevice.asmx/ProcessKeyedTransactionAsync";
                if (Timeout == 0) Timeout = 600;
                DateTime endTime = DateTime.Now.AddSeconds(Timeout); // 10 minute transaction timeout
                string xml = ProcessTransactionRequests2XML(connectionrequest, transactionkeyedconfig, transactionrequest);
                Log("Post To " + url);
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                if (ProcessTransactionInternalReply == null) ProcessTransactionInternalReply = new DeviceTransactionReply();
                POSVPNProcessTransactionAsyncReplyClear(ProcessTransactionAsyncInternalReply);
                ProcessTransactionAsyncInternalReply.response = rep.response;
                ProcessTransactionAsyncInternalReply.responsecode = rep.responsecode;
                ProcessTransactionAsyncInternalReply.description = rep.description;
                // An Error start reply returns early after the status callback, the same outcome
                // as the else branch of the card-present version.
                if (rep.response.Trim().Equals("Error", StringComparison.OrdinalIgnoreCase))
                {
                    if (statuscallback != null)
                    {
                        Log("Executing StatusCallBack");
                        statuscallback(rep.description);
                    }
                    return;
                }

                // The guid read here is what CheckKeyedTransactionStatusInternal sends on each
                // poll.
                XML2POSVPNProcessTransactionAsyncReply(rep.recvdata, ProcessTransactionAsyncInternalReply);
                if (resultcallback != null)
                {
                    Log("Executing ResultCallBack");
                    // CheckKeyedTransactionStatusInternal unpacks these six entries by index, so
                    // their order must stay the same.
                    object[] oState = { connectionrequest, transactionkeyedconfig, transactionrequest, endTime, resultcallback, statuscallback };
                    // Task.Factory.StartNew with an Action<object> hands oState to the loop as its
                    // state argument. As with Task.Run, the task is not kept.
                    Task.Factory.StartNew(CheckKeyedTransactionStatusInternal, oState);
                }
            }
            catch (Exception e)
            {
                // The null check covers exceptions thrown before the async reply exists, such as a
                // null connection request on the first call.
                if (ProcessTransactionAsyncInternalReply != null)
                {
                    ProcessTransactionAsyncInternalReply.description = "Exception in ProcessTransactionInternal : " + e.Message;
                    Log("Exception : " + ProcessTransactionAsyncInternalReply.description);
                    if (statuscallback != null) statuscallback(ProcessTransactionAsyncInternalReply.description);
                }
            }
        }
        // ----------------------------------------------------------------------------------------
        public void ProcessTransactionAsync(DeviceConnectRequest connectrequest, DeviceTransactionConfig transactionconfig, DeviceTransactionRequest transactionrequest, int timeout = 0, Action<DeviceTransactionReply> resultcallback = null, Action<string> statuscallback = null)
        {
            Log("TaldeTo.POSVPNLib.ProcessTransactionAsync");
            Log(" - TransactionCancelled Flag Cleared");
            // All behavior, including the default timeout and the callbacks, lives in
            // ProcessTransactionInternal.
            ProcessTransactionInternal(connectrequest, transactionconfig, transactionrequest, timeout, resultcallback, statuscallback);
        }
        // ----------------------------------------------------------------------------------------
        public void ProcessKeyedTransactionAsync(DeviceConnectRequest connectrequest, DeviceKeyedTransactionConfig transactionkeyedconfig, DeviceTransactionRequest transactionrequest, int timeout = 0, Action<DeviceTransactionReply> resultcallback = null, Action<string> statuscallback = null)
        {
            Log("TaldeTo.POSVPNLib.ProcessKeyedTransactionAsync");
            Log(" - TransactionCancelled Flag Cleared");
            // All behavior lives in ProcessKeyedTransactionInternal, which starts the keyed
            // polling loop.
            ProcessKeyedTransactionInternal(connectrequest, transactionkeyedconfig, transactionrequest, timeout, resultcallback, statuscallback);
        }
        // ----------------------------------------------------------------------------------------
        public DeviceCancelTransactionReply CancelTransaction(DeviceCancelTransactionRequest request, int timeout = 0)
        {
            Log("TaldeTo.POSVPNLib.CancelTransaction");
            DeviceCancelTransactionReply reply = new DeviceCancelTransactionReply();

            try
            {
                // This request carries no device class, so the host comes from the class stored by
                // the last connect-based call.
                string url = VPNURL + "wsdevice.asmx/CancelTransaction";
                string xml = DeviceCancelTransactionRequest2XML(request);
                if (timeout == 0)
                {
                    timeout = 60;
                }
                Log("Post to " + url);
                Log(" - TransactionCancelled Flag Set");
                // The cancel is a separate POST. It does not touch
                // ProcessTransactionInternalReply, the async reply or a running polling loop, and
                // that loop keeps polling on FAIL replies that mention a cancel.
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                    Log("Received : " + RcvData);
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                reply.responseurl = rep.responseurl;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = rep.recvdata;
                }
                Log("Response : " + rep.response);
            }
            catch (Exception e)
            {
                // Unlike most operations, the exception is not logged here; only the returned
                // description shows it.
                reply.description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public DeviceTransactionStatusReply CheckTransactionStatus(DeviceTransactionStatusRequest request, int timeout = 0)
        {
            Log("TaldeTo.POSVPNLib.CheckTransactionStatus");
            DeviceTransactionStatusReply reply = new DeviceTransactionStatusReply();

            try
            {
                // Called by the polling loops on background threads, and usable directly with a
                // guid taken from ProcessTransactionAsyncInternalReply. The host again comes from
                // _DllClass.
                string url = VPNURL + "wsdevice.asmx/CheckTransactionStatus";
                string xml = DeviceTransactionStatusRequest2XML(request);
                if (timeout == 0) timeout = 60;
                Log("Post to " + url);
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                reply.responseurl = rep.responseurl;
                Log("Reply = " + reply.response + " : " + reply.description);
                // An Error reply is cleared, which sets approved to E and keeps the response, code
                // and description copied above; any other reply has its fields parsed. Because
                // Error contains neither STATUS nor FAIL, one failed poll ends a polling loop and
                // is delivered as its final reply.
                if (rep.response.Trim().ToUpper() == "ERROR") DeviceTransactionStatusReplyClear(reply);
                else XML2DeviceTransactionStatusReply(rep.recvdata, reply);
            }
            catch (Exception e)
            {
                reply.description = e.Message;
                Log("Exception : " + reply.description);
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public POSVPNGetClientVPNIDsReply GetClientVPNIDs(POSVPNGetClientVPNIDsRequest request, int timeout = 0)
        {
            POSVPNGetClientVPNIDsReply reply = new POSVPNGetClientVPNIDsReply();

            try
            {
                string url = VPNURL + "wsdevice.asmx/GetClientVPNIDs";
                // The request serializes itself with AsXML. The reply body is passed through
                // HTTPLib.XMLDecode before FromXML parses it.
                string xml = request.AsXML();
                if (timeout == 0)
                {
                    timeout = 60;
                }
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = HTTPLib.XMLDecode(rep.recvdata);
                    reply.FromXML(xml_reply);
                }
            }
            catch (Exception e)
            {
                reply.description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public POSVPNGetClientVPNPinPadsReply GetClientVPNPinPads(POSVPNGetClientVPNPinPadsRequest request, int timeout = 0)
        {
            POSVPNGetClientVPNPinPadsReply reply = new POSVPNGetClientVPNPinPadsReply();

            try
            {
                // Same flow as GetClientVPNIDs, posted to the pin pad endpoint with the request's
                // own AsXML body.
                string url = VPNURL + "wsdevice.asmx/GetClientVPNPinpads";
                string xml = request.AsXML();
                if (timeout == 0)
                {
                    timeout = 60;
                }
                HttpPostReply rep = HTTPLib.HttpPost(url, xml, timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    string xml_reply = HTTPLib.XMLDecode(rep.recvdata);
                    reply.FromXML(xml_reply);
                }
            }
            catch (Exception e)
            {
                reply.description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public GetClientVPNIDsAndPinPadsReply GetClientVPNIDsAndPinPads(POSVPNGetClientVPNIDsRequest request, int timeout = 0)
        {
            GetClientVPNIDsAndPinPadsReply reply = new GetClientVPNIDsAndPinPadsReply();

            try
            {
                // Each sub-call gets the same timeout argument, and a 0 becomes 60 inside each
                // one. With three alive IDs that means four POSTs, each allowed 60.
                POSVPNGetClientVPNIDsReply vpnids = GetClientVPNIDs(request, timeout);
                reply.response = vpnids.response;
                reply.responsecode = vpnids.responsecode;
                reply.description = vpnids.description;
                // Only an exact SUCCESS, after trim and upper-casing, leads to pin pad queries.
                // Any other response returns just the copied response, code and description.
                if (vpnids.response.Trim().ToUpper() == "SUCCESS")
                {
                    foreach (POSVPNID vpnid in vpnids.VPNIDs)
                    {
                        // IDs that are not alive are skipped and get no entry in either
                        // collection.
                        if (vpnid.alive)
                        {
                            List<VPNPinpad> pinpads = new List<VPNPinpad>();
                            // Each pin pad query is keyed by the ID's vpnclientcn, while the
                            // result below is stored under its alias.
                            POSVPNGetClientVPNPinPadsReply reply2 = this.GetClientVPNPinPads(new POSVPNGetClientVPNPinPadsRequest(vpnid.vpnclientcn), timeout);
                            if (reply2.response.Trim().ToUpper() == "SUCCESS")
                            {
                                if (reply2.Pinpads.Count > 0)
                                {
                                    bool found = false;
                                    foreach (VPNPinpad pinpad in reply2.Pinpads)
                                    {
                                        if (HTTPLib.safe_str_to_bool(pinpad.alive, false)) // false will exclude pinpads with no alive status
                                        {
                                            pinpads.Add(pinpad);
                                            found = true;
                                        }
                                    }
                                    // An ID is listed in vpnids only when at least one of its pin
                                    // pads reports alive. For example, an ID with pads marked
                                    // false and true is listed with one pad; an ID whose pads are
                                    // all false is not listed.
                                    if (found)
                                    {
                                        reply.vpnids.Add(vpnid.vpnclientcn);
                                    }
                                }
                            }
                            // Every alive ID gets an entry under its alias, even when the pin pad
                            // query failed or found nothing alive, in which case the list is
                            // empty. Any exception here or above, including one raised by this
                            // Add, sends control to the catch.
                            reply.vpnids_pinpads.Add(vpnid.alias, pinpads);
                        }
                    }

                }
            }
            catch
            {
                // Clear(false) applies to the whole reply, so a failure on one ID also discards
                // the results already gathered for the others.
                reply.Clear(false);
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public ProcessFormStartReply ProcessFormStart(formRequest fReq, int Timeout = 0)
        {
            // If the response is Error, this freshly constructed reply carries only the server's
            // response, code and description.
            ProcessFormStartReply reply = new ProcessFormStartReply();
            try
            {
                string url = VPNURL + "wsdevice.asmx/ProcessFormStart";
                if (Timeout == 0)
                {
                    Timeout = 60;
                }
                // The request is serialized by its runtime type with no XML declaration and no
                // default namespaces, unlike the concatenated bodies above, so IllegalCharacters
                // plays no part.
                string xmlFormReq = XmlSerializeObject(fReq);
                HttpPostReply rep = HTTPLib.HttpPost(url, xmlFormReq, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    // On success the reply is replaced by the deserialized object, so the
                    // response, code and description just copied from the HTTP reply give way to
                    // whatever the XML holds. If deserialization throws, the catch writes into the
                    // reply built before the try, which still holds the copied fields.
                    reply = (ProcessFormStartReply)XmlDeserializeObject(rep.recvdata, typeof(ProcessFormStartReply));
                }
            }
            catch (Exception e)
            {
                ((DeviceFormReplyBase)reply).description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public ProcessFormStartReply ProcessFormStart(formRequestGUID fReqGUID, int Timeout = 0)
        {
            // Overload that starts a form from a guid-based request rather than a full form
            // request; the post, copy and deserialize steps are the same.
            ProcessFormStartReply reply = new ProcessFormStartReply();
            try
            {
                string url = VPNURL + "wsdevice.asmx/ProcessFormStart";
                if (Timeout == 0)
                {
                    Timeout = 60;
                }
                string xmlFormReqGUID = XmlSerializeObject(fReqGUID);
                HttpPostReply rep = HTTPLib.HttpPost(url, xmlFormReqGUID, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    // As in the other overload, the deserialized object replaces the reply; it is
                    // assigned only if deserialization completes.
                    reply = (ProcessFormStartReply)XmlDeserializeObject(rep.recvdata, typeof(ProcessFormStartReply));
                }
            }
            catch (Exception e)
            {
                ((DeviceFormReplyBase)reply).description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public ProcessFormUpdateReply ProcessFormUpdate(formRequestGUID fReqGUID, int Timeout = 0)
        {
            // If the response is Error, a reply with only the response, code and description is
            // returned.
            ProcessFormUpdateReply reply = new ProcessFormUpdateReply();
            try
            {
                // Same post-then-deserialize pattern as ProcessFormStart, posted to the update
                // endpoint.
                string url = VPNURL + "wsdevice.asmx/ProcessFormUpdate";
                if (Timeout == 0)
                {
                    Timeout = 60;
                }
                string xmlFormReqGUID = XmlSerializeObject(fReqGUID);
                HttpPostReply rep = HTTPLib.HttpPost(url, xmlFormReqGUID, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    // The deserialized update reply replaces the partially filled one, so its own
                    // response fields are what the caller sees.
                    reply = (ProcessFormUpdateReply)XmlDeserializeObject(rep.recvdata, typeof(ProcessFormUpdateReply));
                }
            }
            catch (Exception e)
            {
                ((DeviceFormReplyBase)reply).description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public ProcessFormLineItemReply ProcessFormLineItem(formLineItemRequest fLineItemReq, int Timeout = 0)
        {
            // If the response is Error, a reply with only the response, code and description is
            // returned.
            ProcessFormLineItemReply reply = new ProcessFormLineItemReply();
            try
            {
                // Same pattern, with the serialized line item request as the whole body.
                string url = VPNURL + "wsdevice.asmx/ProcessFormLineItem";
                if (Timeout == 0)
                {
                    Timeout = 60;
                }
                string xmlFormLnItmReq = XmlSerializeObject(fLineItemReq);
                HttpPostReply rep = HTTPLib.HttpPost(url, xmlFormLnItmReq, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    // The assignment happens only if deserialization succeeds, so an exception
                    // leaves the reply that holds the copied HTTP fields.
                    reply = (ProcessFormLineItemReply)XmlDeserializeObject(rep.recvdata, typeof(ProcessFormLineItemReply));
                }
            }
            catch (Exception e)
            {
                ((DeviceFormReplyBase)reply).description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public ProcessFormEndReply ProcessFormEnd(transReqGUID tReqGUID, int Timeout = 0)
        {
            // The form is ended by transaction guid, and a reply with only the response, code and
            // description is returned if the response is Error.
            ProcessFormEndReply reply = new ProcessFormEndReply();
            try
            {
                string url = VPNURL + "wsdevice.asmx/ProcessFormEnd";
                if (Timeout == 0)
                {
                    Timeout = 60;
                }
                // The serialized transReqGUID is the whole body of the end request.
                string xmlProcessFormEnd = XmlSerializeObject(tReqGUID);
                HttpPostReply rep = HTTPLib.HttpPost(url, xmlProcessFormEnd, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    // On success the deserialized end reply replaces the one holding the copied
                    // HTTP fields.
                    reply = (ProcessFormEndReply)XmlDeserializeObject(rep.recvdata, typeof(ProcessFormEndReply));
                }
            }
            catch (Exception e)
            {
                ((DeviceFormReplyBase)reply).description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
        public GetFormRepliesReply GetFormReplies(transReqGUID tReqGUID, int Timeout = 0)
        {
            // Form replies are fetched by transaction guid, and a reply with only the response, code
            // and description is returned if the response is Error.
            GetFormRepliesReply reply = new GetFormRepliesReply();
            try
            {
                string url = VPNURL + "wsdevice.asmx/GetFormReplies";
                if (Timeout == 0)
                {
                    Timeout = 60;
                }
                // The same guid-only body as ProcessFormEnd, posted to the replies endpoint.
                string xmlTransReqGUID = XmlSerializeObject(tReqGUID);
                HttpPostReply rep = HTTPLib.HttpPost(url, xmlTransReqGUID, Timeout, Proxy, UsePreconfigProxy, "xml");
                if (Debug)
                {
                    SendData = rep.senddata;
                    RcvData = rep.recvdata;
                }
                reply.response = rep.response;
                reply.responsecode = rep.responsecode;
                reply.description = rep.description;
                if (rep.response.Trim().ToUpper() != "ERROR")
                {
                    // On success the caller gets the deserialized object; if parsing throws, the
                    // catch writes the message into the reply that holds the copied HTTP fields.
                    reply = (GetFormRepliesReply)XmlDeserializeObject(rep.recvdata, typeof(GetFormRepliesReply));
                }
            }
            catch (Exception e)
            {
                ((DeviceFormReplyBase)reply).description = e.Message;
            }

            return reply;
        }
        // ----------------------------------------------------------------------------------------
    }
}
