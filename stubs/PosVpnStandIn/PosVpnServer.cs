// Stand-in for the POS VPN service (wsdevice.asmx), which ran sales on a remote PIN pad for the
// clients in LanbeNix (LanbeNix.ElleLio, ObviRio.PosVpnApi). An HTTP server on 127.0.0.1 that answers
// each call with XML built from the request and from its settings file, PosVpnStandIn.xml (VPN
// boxes and pads per user, the status lines of an async sale, the card the pad "reads").
// Run: mono PosVpnStandIn.exe [port] [settings file]; clients use http://127.0.0.1:port/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PosVpnStandIn
{
    public class PosVpnServer : IDisposable
    {
        class Job
        {
            public XElement Request;
            public bool Keyed;
            public int Polls;
            public bool Cancelled;
        }

        readonly HttpListener _listener = new HttpListener();
        readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        Thread _acceptThread;
        readonly XElement _settings;
        readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>();
        readonly Dictionary<string, List<string>> _forms = new Dictionary<string, List<string>>();
        int _sequence;

        public string BaseUrl { get; }

        public PosVpnServer(int port, string settingsFile = null)
        {
            _settings = XElement.Load(settingsFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PosVpnStandIn.xml"));
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            _listener.Start();
            _acceptThread = new Thread(() =>
            {
                // Under Mono, IsListening stays true after Close and a GetContext that races Close
                // can wait forever, so the loop waits for either a request or Dispose, and ends.
                while (true)
                {
                    IAsyncResult pending;
                    try { pending = _listener.BeginGetContext(null, null); }
                    catch (Exception) { return; }
                    if (WaitHandle.WaitAny(new[] { pending.AsyncWaitHandle, _stopped }) == 1)
                        return;
                    try { var context = _listener.EndGetContext(pending); ThreadPool.QueueUserWorkItem(_ => Handle(context)); }
                    catch (Exception) { }
                }
            }) { IsBackground = true };
            _acceptThread.Start();
        }

        /// <summary>Stops listening and returns once the accept thread has ended.</summary>
        public void Dispose()
        {
            _stopped.Set();
            _listener.Close();
            _acceptThread?.Join();
        }

        void Handle(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var method = context.Request.Url.Segments.Last();
            XElement reply;
            try { reply = Answer(method, XElement.Parse(body)); }
            catch (System.Xml.XmlException e) { reply = Reply("reply", "ERROR", "15", "REQUEST SETTINGS ERROR: " + e.Message); }
            if (reply == null)
            {
                context.Response.StatusCode = 404;
                reply = Reply("reply", "ERROR", "2", "No such call: " + method);
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "application/xml";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        XElement Answer(string method, XElement request)
        {
            switch (method)
            {
                case "ConnectTest":
                case "Reset":
                case "Reboot":
                    return CheckConnect(request) ?? Connected(method, request.Element("connectReq"));
                case "ProcessTransaction":
                case "ProcessKeyedTransaction":
                    return CheckConnect(request) ?? Sale(request, method.Contains("Keyed"));
                case "ProcessTransactionAsync":
                case "ProcessKeyedTransactionAsync":
                    return CheckConnect(request) ?? Queue(request, method.Contains("Keyed"));
                case "CheckTransactionStatus":
                    return Status(Value(request, "guid"));
                case "CancelTransaction":
                    return Cancel(Value(request, "guid"));
                case "GetClientVPNIDs":
                    return VpnIds(Value(request, "username"));
                case "GetClientVPNPinpads":
                    return PinPads(Value(request, "vpn_id"));
                case "ProcessFormStart":
                case "ProcessFormUpdate":
                case "ProcessFormLineItem":
                case "ProcessFormEnd":
                case "GetFormReplies":
                    return Form(method, request);
            }
            return null;
        }

        /// <summary>An error reply when the connect request names no device or a VPN box the user does not own.</summary>
        XElement CheckConnect(XElement request)
        {
            var connect = request.Element("connectReq");
            if (Value(connect, "DLLclass") == "")
                return Reply("DeviceConnectionError", "ERROR", "3", "DLLclass must be specified");
            var vpnId = Value(connect, "vpn_id");
            if (vpnId != "" && !Vpns(Value(connect, "vpn_username")).Any(v => (string)v.Attribute("vpnclientcn") == vpnId))
                return Reply("DeviceConnectionError", "ERROR", "4", "VPN ID " + vpnId + " is not paired with this VPN account");
            return null;
        }

        XElement Connected(string method, XElement connect)
        {
            var dllClass = Value(connect, "DLLclass");
            var parts = dllClass.Split(new[] { ' ' }, 2);
            var reply = Reply("DeviceConnectionOK", "SUCCESS", "0", dllClass + " " + method + " Completed Successfully.",
                new XElement("devicemake", parts[0]),
                new XElement("devicemodel", parts.Length > 1 ? parts[1] : parts[0]),
                new XElement("responseurl", "internal"));
            reply.SetAttributeValue("version", "1.02");
            return reply;
        }

        /// <summary>The pad reads the settings' card; a positive amount is approved.</summary>
        XElement Sale(XElement request, bool keyed)
        {
            var transRequest = request.Element("transRequest");
            var config = request.Element("transConfig");
            if (!decimal.TryParse(Value(transRequest, "amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                return Reply("DeviceTransactionReply", "ERROR", "5", "Amount is missing or not a number");
            var card = _settings.Element("card");
            var number = Interlocked.Increment(ref _sequence);
            // In a real sale the card issuer decides. Here approval depends only on the amount:
            // zero or a negative amount is declined with code 1. The card fields always come from
            // the settings' card element, not from a pad.
            var approved = amount > 0;
            return Reply("DeviceTransactionReply", approved ? "SUCCESS" : "FAIL", approved ? "0" : "1", approved ? "APPROVED" : "DECLINED",
                new XElement("approved", approved ? "Y" : "N"),
                new XElement("approvedamt", approved ? amount.ToString("0.00", CultureInfo.InvariantCulture) : "0.00"),
                new XElement("authcode", approved ? "SA" + number.ToString("D4") : ""),
                new XElement("gateid", (1000 + number).ToString()),
                new XElement("invoiceno", Value(transRequest, "clienttransref") != "" ? Value(transRequest, "clienttransref") : number.ToString()),
                new XElement("tip", Value(transRequest, "gratuity")),
                new XElement("firstname", Value(transRequest, "firstname") != "" ? Value(transRequest, "firstname") : (string)card.Attribute("firstname")),
                new XElement("lastname", Value(transRequest, "lastname") != "" ? Value(transRequest, "lastname") : (string)card.Attribute("lastname")),
                new XElement("cardtype", (string)card.Attribute("cardtype")),
                new XElement("first6", (string)card.Attribute("first6")),
                new XElement("last4", (string)card.Attribute("last4")),
                new XElement("expmonth", (string)card.Attribute("expmonth")),
                new XElement("expyear", (string)card.Attribute("expyear")),
                new XElement("keyed", keyed ? "1" : "0"),
                new XElement("entrymode", keyed ? "Keyed" : "Chip Read"),
                new XElement("signaturestatus", Value(config, "cfg_signature") == "1" ? "Captured" : "NotNeeded"),
                new XElement("receiptstatus", Value(config, "cfg_receipt") == "1" ? "Printed" : "NotNeeded"),
                new XElement("responseurl", "internal"));
        }

        XElement Queue(XElement request, bool keyed)
        {
            var guid = Guid.NewGuid().ToString();
            lock (_jobs) _jobs[guid] = new Job { Request = request, Keyed = keyed };
            return Reply("reply", "SUCCESS", "0", "Transaction queued", new XElement("guid", guid));
        }

        /// <summary>One settings status line per poll, then the sale's result (or the cancel).</summary>
        XElement Status(string guid)
        {
            Job job;
            lock (_jobs)
            {
                if (!_jobs.TryGetValue(guid, out job))
                    return Reply("DeviceTransactionReply", "ERROR", "8", "GUID " + guid + " not found");
                var statuses = _settings.Elements("status").Select(s => s.Value).ToList();
                if (!job.Cancelled && job.Polls < statuses.Count)
                    return Reply("DeviceTransactionReply", "STATUS", "0", statuses[job.Polls++]);
                _jobs.Remove(guid);
            }
            return job.Cancelled
                ? Reply("DeviceTransactionReply", "FAIL", "1", "CUSTOMER CANCELLED", new XElement("approved", "N"))
                : Sale(job.Request, job.Keyed);
        }

        XElement Cancel(string guid)
        {
            lock (_jobs)
            {
                if (!_jobs.TryGetValue(guid, out var job))
                    return Reply("DeviceCancelTransactionReply", "ERROR", "8", "GUID " + guid + " not found");
                job.Cancelled = true;
            }
            return Reply("DeviceCancelTransactionReply", "SUCCESS", "0", "Cancel requested", new XElement("responseurl", "internal"));
        }

        IEnumerable<XElement> Vpns(string username)
        {
            return _settings.Elements("vpn").Where(v => string.Equals((string)v.Attribute("username"), username, StringComparison.OrdinalIgnoreCase));
        }

        XElement VpnIds(string username)
        {
            var vpns = Vpns(username).ToList();
            return Reply("reply", "SUCCESS", "0", vpns.Count + " VPN IDs",
                new XElement("datablock", vpns.Select((v, i) => new XElement("VPN" + (i + 1),
                    new XElement("vpnclientcn", (string)v.Attribute("vpnclientcn")),
                    new XElement("alias", (string)v.Attribute("alias")),
                    new XElement("alive", (string)v.Attribute("alive"))))));
        }

        XElement PinPads(string vpnId)
        {
            var vpn = _settings.Elements("vpn").FirstOrDefault(v => (string)v.Attribute("vpnclientcn") == vpnId);
            if (vpn == null)
                return Reply("reply", "ERROR", "4", "VPN ID " + vpnId + " not found");
            var pads = vpn.Elements("pinpad").ToList();
            return Reply("reply", "SUCCESS", "0", pads.Count + " Pinpads",
                new XElement("datablock", pads.Select((p, i) => new XElement("VPNPinPad" + (i + 1),
                    p.Attributes().Select(a => new XElement(a.Name.LocalName, a.Value)),
                    new XElement("vpn_id", vpnId),
                    new XElement("owners_username", (string)vpn.Attribute("username"))))));
        }

        /// <summary>
        /// A form per guid (or per VPN box when started from a connect request). It holds the form's
        /// name, the button the customer presses (its first) and the line items shown.
        /// </summary>
        XElement Form(string method, XElement request)
        {
            var root = method == "GetFormReplies" ? "GetFormRepliesReply" : method + "Reply";
            var key = request.Descendants("guid").FirstOrDefault()?.Value ?? Value(request.Element("connectReq"), "vpn_id");
            lock (_forms)
            {
                if (method != "ProcessFormStart" && !_forms.ContainsKey(key))
                    return Reply(root, "ERROR", "9", "No form is shown for " + key);
                var formReq = request.Element("formReq");
                if (formReq != null)
                {
                    var button = formReq.Descendants("FormButton").Select(b => Value(b, "Id")).FirstOrDefault() ?? "";
                    _forms[key] = new List<string> { Value(formReq, "FormName"), button };
                }
                var form = _forms[key];
                switch (method)
                {
                    case "ProcessFormLineItem":
                        if (Value(request, "ClearDisplay").ToLower() == "true")
                            form.RemoveRange(2, form.Count - 2);
                        form.AddRange(request.Descendants("FormLineItem").Select(l => Value(l, "Text")));
                        return Reply(root, "SUCCESS", "0", (form.Count - 2) + " line items shown on " + form[0]);
                    case "GetFormReplies":
                        return Reply(root, "SUCCESS", "0", "Form " + form[0] + " replies",
                            new XElement("replies", form[1] == "" ? null : new XElement("string", form[1])));
                    case "ProcessFormEnd":
                        _forms.Remove(key);
                        return Reply(root, "SUCCESS", "0", "Form " + form[0] + " ended");
                }
                return Reply(root, "SUCCESS", "0", "Form " + form[0] + " shown");
            }
        }

        static XElement Reply(string root, string response, string code, string description, params object[] more)
        {
            return new XElement(root, new XElement("response", response), new XElement("responsecode", code),
                new XElement("description", description), more);
        }

        /// <summary>The text of the first element of that name (any case) under e, or "".</summary>
        static string Value(XElement e, string name)
        {
            return e?.Descendants().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        }

        static void Main(string[] args)
        {
            var server = new PosVpnServer(args.Length > 0 ? int.Parse(args[0]) : 8088, args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("POS VPN stand-in on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
