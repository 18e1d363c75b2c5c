// Stand-in for the payment gateway, for runs and tests on this machine: the HTTP server behind
// Program. Each answer is built from the request; sales, signatures and completions are kept in
// memory for the server's life.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace GatewayStandIn
{
    /// <summary>
    /// Answers POSTs of form fields to &lt;any path&gt;/&lt;call&gt; with an XML &lt;reply&gt;
    /// whose elements are the reply fields TaldeTo's client reads.
    /// </summary>
    public class GatewayServer
    {
        private class Sale
        {
            public int GateId;
            public string TransType;
            public decimal Amount;
            public string AuthCode;
            public Card Card;
            public bool Voided;
        }

        private class Card
        {
            public string Pan;
            public string ExpMonth;
            public string ExpYear;
            public string FirstName;
            public string LastName;
        }

        private HttpListener _listener;
        private readonly object _lock = new object();
        private readonly Dictionary<int, Sale> _sales = new Dictionary<int, Sale>();
        private readonly Dictionary<int, string> _signatures = new Dictionary<int, string>();
        private int _lastGateId;

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            Dictionary<string, string> form = ParseForm(body);
            string path = context.Request.Url.AbsolutePath;
            string call = path.Substring(path.LastIndexOf('/') + 1);

            XElement reply;
            switch (call)
            {
                case "ProcessTransaction": reply = ProcessTransaction(form); break;
                case "ProcessTransactionCompletion": reply = ProcessTransactionCompletion(form); break;
                case "GetSurcharge": reply = GetSurcharge(form); break;
                case "GetConvenienceFee": reply = GetConvenienceFee(form); break;
                case "GetHealthCard": reply = GetHealthCard(form); break;
                case "UploadSignature": reply = UploadSignature(form); break;
                case "GetReceipt": reply = GetReceipt(form); break;
                case "GetSignatureImage": reply = GetSignatureImage(form); break;
                case "GetTransactionDetails": reply = GetTransactionDetails(form); break;
                case "GenerateConfiguration": reply = GenerateConfiguration(form); break;
                default: reply = Reply("Error", "2", "Unknown call '" + call + "'"); break;
            }
            reply.Add(new XElement("responseurl", path));

            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private XElement ProcessTransaction(Dictionary<string, string> form)
        {
            string transType = Field(form, "transtype").ToUpperInvariant();
            if (transType == "VOID")
            {
                return Void(form);
            }
            if (!TryAmount(Field(form, "amount"), out decimal amount))
            {
                return Decline("Declined: the request has no valid amount");
            }
            Card card = ReadCard(form);
            if (card == null)
            {
                return Decline("Declined: the request has no card data");
            }

            var sale = new Sale { TransType = transType == "" ? "SALE" : transType, Amount = amount, Card = card };
            lock (_lock)
            {
                sale.GateId = ++_lastGateId;
                _sales[sale.GateId] = sale;
            }
            // The auth code is made from the gate id and the card, so each sale gets its own.
            sale.AuthCode = ((sale.GateId * 7919 + long.Parse(card.Pan.Substring(card.Pan.Length - 4))) % 1000000).ToString("D6");

            XElement reply = Reply("Success", "0", "Approved");
            reply.Add(new XElement("approved", "Y"),
                new XElement("authcode", sale.AuthCode),
                new XElement("gateid", sale.GateId),
                new XElement("approvedamt", Money(amount)),
                new XElement("cardtype", CardType(card.Pan)),
                new XElement("last4", card.Pan.Substring(card.Pan.Length - 4)),
                new XElement("expmonth", card.ExpMonth),
                new XElement("expyear", card.ExpYear),
                new XElement("firstname", card.FirstName),
                new XElement("lastname", card.LastName),
                new XElement("cashback", Field(form, "cashback")),
                new XElement("tip", Field(form, "gratuity")));
            string arqc = EmvTag(Field(form, "emvtags"), "9F26");
            if (arqc != null)
            {
                // The issuer's answer for the card: ARC "00" and the authentication data (91),
                // made from the card's cryptogram and the auth code.
                string arpc = string.Concat(arqc.Zip((sale.AuthCode + "0000000000").Select(c => (int)c),
                    (a, b) => ((Convert.ToInt32(a.ToString(), 16) ^ b) & 0xF).ToString("X")));
                reply.Add(new XElement("emvreplytags", "8A023030" + "910A" + arpc.Substring(0, 16) + "3030"));
            }
            return reply;
        }

        /// <summary>The hex value of a tag in a BER-TLV list (hex), or null.</summary>
        private static string EmvTag(string tlv, string tag)
        {
            int i = 0;
            while (i + 4 <= tlv.Length)
            {
                // A tag goes on past a first byte ending in 1F, and past each later byte with its
                // top bit set (9F26 has two bytes, 9FA006 three).
                int tagLength = 2;
                if ((Convert.ToByte(tlv.Substring(i, 2), 16) & 0x1F) == 0x1F)
                    while (i + tagLength + 2 <= tlv.Length && (Convert.ToByte(tlv.Substring(i + (tagLength += 2) - 2, 2), 16) & 0x80) != 0) { }
                if (i + tagLength + 2 > tlv.Length) return null;
                string id = tlv.Substring(i, tagLength);
                i += tagLength;
                int length = Convert.ToByte(tlv.Substring(i, 2), 16);
                i += 2;
                if (length == 0x81) { length = Convert.ToByte(tlv.Substring(i, 2), 16); i += 2; }
                if (i + length * 2 > tlv.Length) return null;
                if (id.Equals(tag, StringComparison.OrdinalIgnoreCase)) return tlv.Substring(i, length * 2);
                i += length * 2;
            }
            return null;
        }

        private XElement Void(Dictionary<string, string> form)
        {
            Sale sale = FindSale(form);
            if (sale == null || sale.Voided)
            {
                return Decline("Declined: no open transaction with gateid '" + Field(form, "gateid") + "'");
            }
            sale.Voided = true;
            XElement reply = Reply("Success", "0", "Voided");
            reply.Add(new XElement("approved", "Y"),
                new XElement("authcode", sale.AuthCode),
                new XElement("gateid", sale.GateId),
                new XElement("approvedamt", Money(sale.Amount)),
                new XElement("cardtype", CardType(sale.Card.Pan)),
                new XElement("last4", sale.Card.Pan.Substring(sale.Card.Pan.Length - 4)));
            return reply;
        }

        private XElement ProcessTransactionCompletion(Dictionary<string, string> form)
        {
            Sale sale = FindSale(form);
            if (sale == null)
            {
                return Reply("Fail", "1", "No transaction with gateid '" + Field(form, "gateid") + "'");
            }
            return Reply("Success", "0", "Completion recorded for gateid " + sale.GateId);
        }

        private XElement GetSurcharge(Dictionary<string, string> form)
        {
            if (!TryAmount(Field(form, "amount"), out decimal amount))
            {
                return Reply("Fail", "1", "The request has no valid amount");
            }
            if (Field(form, "cardnumber") == "" && Field(form, "trackdata") == "" && Field(form, "emvtags") == "")
            {
                return Reply("Fail", "1", "The request has no card data");
            }
            // The stand-in's rule: 3% of the amount.
            XElement reply = Reply("Success", "0", "Surcharge computed");
            reply.Add(new XElement("amount", Money(amount)),
                new XElement("surcharge", Money(Math.Round(amount * 0.03m, 2))),
                new XElement("surcharge_message", "A 3% surcharge applies to " + Money(amount)));
            return reply;
        }

        private XElement GetConvenienceFee(Dictionary<string, string> form)
        {
            if (!TryAmount(Field(form, "amount"), out decimal amount))
            {
                return Reply("Fail", "1", "The request has no valid amount");
            }
            // The stand-in's rule: 2% of the amount.
            XElement reply = Reply("Success", "0", "Convenience fee computed");
            reply.Add(new XElement("conveniencefee", Money(Math.Round(amount * 0.02m, 2))),
                new XElement("conveniencefee_receiptlabel", "Convenience fee"),
                new XElement("conveniencefee_message", "A 2% convenience fee applies to " + Money(amount)));
            return reply;
        }

        private XElement GetHealthCard(Dictionary<string, string> form)
        {
            Card card = ReadCard(form);
            string bin = card != null ? card.Pan : Regex.Match(Field(form, "cardnumber"), @"^\d{6}").Value;
            if (bin == "")
            {
                return Reply("Fail", "1", "The request has no card data");
            }
            // Major industry identifier 8 (healthcare) marks a health card here.
            XElement reply = Reply("Success", "0", "BIN " + bin.Substring(0, 6) + " looked up");
            reply.Add(new XElement("NRecords", 1), new XElement("HealthCard", bin.StartsWith("8") ? "true" : "false"));
            return reply;
        }

        private XElement UploadSignature(Dictionary<string, string> form)
        {
            Sale sale = FindSale(form);
            if (sale == null)
            {
                return Reply("Fail", "1", "No transaction with gateid '" + Field(form, "gateid") + "'");
            }
            if (Field(form, "imagedata") == "")
            {
                return Reply("Fail", "1", "The request has no image data");
            }
            lock (_lock)
            {
                _signatures[sale.GateId] = Field(form, "imagedata");
            }
            return Reply("Success", "0", "Signature stored for gateid " + sale.GateId);
        }

        private XElement GetReceipt(Dictionary<string, string> form)
        {
            Sale sale = FindSale(form);
            if (sale == null)
            {
                return Reply("Fail", "1", "No transaction with gateid '" + Field(form, "gateid") + "'");
            }
            var text = new StringBuilder();
            text.AppendLine(sale.Voided ? sale.TransType + " (VOIDED)" : sale.TransType);
            text.AppendLine(CardType(sale.Card.Pan) + " ************" + sale.Card.Pan.Substring(sale.Card.Pan.Length - 4));
            text.AppendLine("AMOUNT " + Money(sale.Amount));
            text.AppendLine("AUTH CODE " + sale.AuthCode + "  GATE ID " + sale.GateId);
            lock (_lock)
            {
                if (_signatures.ContainsKey(sale.GateId))
                {
                    text.AppendLine("[SIGNATURE ON FILE]");
                }
            }
            XElement reply = Reply("Success", "0", "Receipt for gateid " + sale.GateId);
            reply.Add(new XElement("receipttext", text.ToString()));
            return reply;
        }

        private XElement GetSignatureImage(Dictionary<string, string> form)
        {
            Sale sale = FindSale(form);
            string image = null;
            lock (_lock)
            {
                if (sale != null)
                {
                    _signatures.TryGetValue(sale.GateId, out image);
                }
            }
            if (image == null)
            {
                return Reply("Fail", "1", "No signature on file for gateid '" + Field(form, "gateid") + "'");
            }
            XElement reply = Reply("Success", "0", "Signature for gateid " + sale.GateId);
            reply.Add(new XElement("image", image));
            return reply;
        }

        private XElement GetTransactionDetails(Dictionary<string, string> form)
        {
            Sale sale = FindSale(form);
            if (sale == null)
            {
                return Reply("Fail", "1", "No transaction with gateid '" + Field(form, "gateid") + "'");
            }
            XElement reply = Reply("Success", "0", "Transaction " + sale.GateId);
            reply.Add(new XElement("transaction",
                new XElement("gateid", sale.GateId),
                new XElement("transtype", sale.Voided ? "VOID" : sale.TransType),
                new XElement("amount", Money(sale.Amount)),
                new XElement("approvedamt", Money(sale.Amount)),
                new XElement("approved", "Y"),
                new XElement("authcode", sale.AuthCode),
                new XElement("cardtype", CardType(sale.Card.Pan)),
                new XElement("last4", sale.Card.Pan.Substring(sale.Card.Pan.Length - 4)),
                new XElement("expmonth", sale.Card.ExpMonth),
                new XElement("expyear", sale.Card.ExpYear),
                new XElement("firstname", sale.Card.FirstName),
                new XElement("lastname", sale.Card.LastName)));
            return reply;
        }

        /// <summary>
        /// The window's Retrieve Config: a TaldeToTerminalConfig for the make asked, carried as
        /// text in reply/datablock. Ingenico gets a Config section of "group,index,value" lines; RalteRen
        /// a section named by the make its terminal reports (INGNAR) with a configuration write; IxdaRa
        /// and Ixdara a D command their terminals answer; any other make gets Commands whose Send
        /// bodies are the hex of "NAME=value" texts.
        /// </summary>
        private XElement GenerateConfiguration(Dictionary<string, string> form)
        {
            string make = Field(form, "deviceMake");
            string serial = Field(form, "terminalSerialNumber");
            string processor = Field(form, "processorName");
            if (make == "")
            {
                return Reply("Error", "2", "deviceMake is required");
            }

            XElement section;
            if (make.Equals("Ingenico", StringComparison.OrdinalIgnoreCase))
            {
                // The pad keeps the processor's name in user variable 4 (DFS 0014_0004).
                section = new XElement("Ingenico", new XElement("Config", "0014,0004," + processor));
            }
            else if (make.Equals("RalteRen", StringComparison.OrdinalIgnoreCase))
            {
                // A RalteRen terminal is an Ingenico one: its plug-in reads the section of the make the
                // terminal reports, whose Send bodies are terminal messages, here a configuration
                // write (60) of the processor.
                section = new XElement("INGNAR", new XElement("Commands",
                    new XElement("Command", new XAttribute("action", "Send"), Hex("60.0014\u001C0004\u001C" + processor))));
            }
            else if (make == "IxdaRa" || make == "Ixdara")
            {
                // The IxdaRa and Ixdara terminals take D commands, each answered "Dxx00": here D22,
                // whose 20 bytes of merchant custom data carry the processor (its torn-transaction
                // and balance-read settings 0). The IxdaRa plug-in answers Success at a Reboot
                // action, so its section ends with one.
                section = new XElement(make, new XElement("Commands",
                    new XElement("Command", new XAttribute("action", "Send"), Hex("D22\u001A\0" + processor.PadRight(20, '\0').Substring(0, 20) + "\0\0\0\0" + "00")),
                    make == "IxdaRa" ? new XElement("Command", new XAttribute("action", "Reboot")) : null));
            }
            else
            {
                section = new XElement(XmlConvert.EncodeLocalName(make),
                    new XElement("Commands",
                        new XElement("Command", new XAttribute("action", "Send"), Hex("PROCESSOR=" + processor)),
                        new XElement("Command", new XAttribute("action", "Send"), Hex("SERIAL=" + serial))));
            }
            XElement reply = Reply("Success", "0", "Configuration for " + make + ", processor '" + processor + "', terminal '" + serial + "'");
            reply.Add(new XElement("datablock", new XElement("TaldeToTerminalConfig", section).ToString()));
            return reply;
        }

        private Sale FindSale(Dictionary<string, string> form)
        {
            int.TryParse(Field(form, "gateid"), out int gateId);
            lock (_lock)
            {
                _sales.TryGetValue(gateId, out Sale sale);
                return sale;
            }
        }

        /// <summary>
        /// The card from trackdata (track 1 or 2, also as hex of the track text) or from
        /// cardnumber with expmonth/expyear; null when there is none.
        /// </summary>
        private static Card ReadCard(Dictionary<string, string> form)
        {
            string track = Field(form, "trackdata");
            if (track.Length % 2 == 0 && Regex.IsMatch(track, "^([0-9A-Fa-f]{2})+$") && !Regex.IsMatch(track, @"^\d+$"))
            {
                track = Encoding.ASCII.GetString(Enumerable.Range(0, track.Length / 2).Select(i => Convert.ToByte(track.Substring(i * 2, 2), 16)).ToArray());
            }
            if (track == "")
            {
                // A chip card's data comes in its EMV tags: the track 2 equivalent (57).
                track = EmvTag(Field(form, "emvtags"), "57") ?? "";
            }
            Match track1 = Regex.Match(track, @"B(\d{12,19})\^([^^]*)\^(\d{2})(\d{2})");
            if (track1.Success)
            {
                string[] name = track1.Groups[2].Value.Split('/');
                return new Card
                {
                    Pan = track1.Groups[1].Value,
                    ExpYear = track1.Groups[3].Value,
                    ExpMonth = track1.Groups[4].Value,
                    LastName = name[0].Trim(),
                    FirstName = name.Length > 1 ? name[1].Trim() : ""
                };
            }
            Match track2 = Regex.Match(track, @"(\d{12,19})[=D](\d{2})(\d{2})");
            if (track2.Success)
            {
                return new Card { Pan = track2.Groups[1].Value, ExpYear = track2.Groups[2].Value, ExpMonth = track2.Groups[3].Value, FirstName = Field(form, "firstname"), LastName = Field(form, "lastname") };
            }
            // A chip sale carries the card in its EMV tags: 57, the track 2 equivalent data.
            Match emv = Regex.Match(Field(form, "emvtags"), @"57[0-9A-Fa-f]{2}(\d{12,19})D(\d{2})(\d{2})");
            if (emv.Success)
            {
                return new Card { Pan = emv.Groups[1].Value, ExpYear = emv.Groups[2].Value, ExpMonth = emv.Groups[3].Value, FirstName = Field(form, "firstname"), LastName = Field(form, "lastname") };
            }
            string pan = Field(form, "cardnumber");
            if (Regex.IsMatch(pan, @"^\d{12,19}$"))
            {
                return new Card { Pan = pan, ExpMonth = Field(form, "expmonth"), ExpYear = Field(form, "expyear"), FirstName = Field(form, "firstname"), LastName = Field(form, "lastname") };
            }
            return null;
        }

        private static string CardType(string pan)
        {
            int two = int.Parse(pan.Substring(0, 2));
            int four = int.Parse(pan.Substring(0, 4));
            if (pan.StartsWith("4")) return "VISA";
            if ((two >= 51 && two <= 55) || (four >= 2221 && four <= 2720)) return "MASTERCARD";
            if (two == 34 || two == 37) return "AMEX";
            if (pan.StartsWith("6011") || pan.StartsWith("65")) return "DISCOVER";
            return "OTHER";
        }

        private static XElement Reply(string response, string responsecode, string description)
        {
            return new XElement("reply",
                new XElement("response", response),
                new XElement("responsecode", responsecode),
                new XElement("description", description));
        }

        private static XElement Decline(string description)
        {
            XElement reply = Reply("Fail", "1", description);
            reply.Add(new XElement("approved", "N"));
            return reply;
        }

        private static bool TryAmount(string text, out decimal amount)
        {
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0;
        }

        private static string Money(decimal amount)
        {
            return amount.ToString("F2", CultureInfo.InvariantCulture);
        }

        private static string Hex(string text)
        {
            return BitConverter.ToString(Encoding.ASCII.GetBytes(text)).Replace("-", "");
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            return form.TryGetValue(name, out string value) ? value : "";
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? "" : pair.Substring(equals + 1);
                form[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }
    }
}
