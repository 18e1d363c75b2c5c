// Stand-in for the RalteRen (Ingenico) terminal, for runs and tests on this machine: a TCP server
// on 127.0.0.1 that acknowledges each frame (ACK, or NAK on a bad LRC) and answers each message
// from the fields it carries and from its settings file (unit data, configuration, variables, the
// card it reads, the keys pressed on forms). During an EMV transaction it sends the messages a
// terminal sends on its own: 33.02 (card data), 33.03 (authorization request), 33.05 (the card's
// decision on the host's answer) and 09 (card removed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RalteRenDevice
{
    public class Terminal
    {
        private readonly Dictionary<string, Dictionary<string, string>> _settings;
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly List<byte> _file = new List<byte>();
        private TcpListener _listener;
        private NetworkStream _stream;
        private readonly object _sendLock = new object();
        private readonly AutoResetEvent _ackReceived = new AutoResetEvent(false);
        private volatile bool _nakReceived;
        private readonly Queue<string> _notifications = new Queue<string>();
        private int _pendingAnswers;
        private DateTime _lastHostFrame = DateTime.UtcNow;
        private bool _cardInserted;
        private string _emvStage = "";
        private string _paymentType = "";
        private int _swipes, _inserts;

        /// <summary>The messages received, in order, for a look from a test or the console.</summary>
        public List<string> Received { get; } = new List<string>();
        /// <summary>The files written through 62, by name.</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public Terminal(string settingsFile)
        {
            _settings = ReadSettings(settingsFile);
            foreach (var pair in Section("Config")) _config[pair.Key] = pair.Value;
        }

        /// <summary>Starts listening; a port below 1 takes the settings' port (0 there: a free one).</summary>
        public int Start(int port = -1)
        {
            if (port < 0) port = int.Parse(Setting("Device", "Port", "0"));
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "RalteRenDevice" }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            _listener?.Stop();
            _stream?.Close();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                using (client)
                {
                    _stream = client.GetStream();
                    try { Serve(_stream); }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
                }
            }
        }

        private void Serve(NetworkStream stream)
        {
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            while (true)
            {
                int read = stream.Read(chunk, 0, chunk.Length);
                if (read <= 0) return;
                buffer.AddRange(chunk.Take(read));
                while (buffer.Count > 0 && (buffer[0] == Codec.Ack || buffer[0] == Codec.Nak))
                {
                    _nakReceived = buffer[0] == Codec.Nak;
                    buffer.RemoveAt(0);
                    _ackReceived.Set();
                }
                while (Codec.TryUnframe(buffer, out string message))
                {
                    if (message == null)
                    {
                        stream.Write(new[] { Codec.Nak }, 0, 1);
                        continue;
                    }
                    stream.Write(new[] { Codec.Ack }, 0, 1);
                    lock (Received) Received.Add(message);
                    _lastHostFrame = DateTime.UtcNow;
                    Interlocked.Increment(ref _pendingAnswers);
                    new Thread(() => Answer(message)) { IsBackground = true }.Start();
                    while (buffer.Count > 0 && (buffer[0] == Codec.Ack || buffer[0] == Codec.Nak))
                    {
                        _nakReceived = buffer[0] == Codec.Nak;
                        buffer.RemoveAt(0);
                        _ackReceived.Set();
                    }
                }
            }
        }

        /// <summary>Sends a reply and waits for its ACK; a NAK sends it again, up to three times.</summary>
        private void Send(string id, params string[] fields)
        {
            SendFrame(Codec.Join(id, fields));
        }

        /// <summary>
        /// Queues a message the terminal sends on its own. It goes out once the host has been quiet
        /// for a moment and every message received is answered, so it does not cross a command.
        /// </summary>
        private void Notify(string id, params string[] fields)
        {
            lock (_notifications)
            {
                _notifications.Enqueue(Codec.Join(id, fields));
                if (_notifications.Count == 1)
                    new Thread(SendNotifications) { IsBackground = true }.Start();
            }
        }

        private void SendNotifications()
        {
            while (true)
            {
                while (Volatile.Read(ref _pendingAnswers) > 0 || DateTime.UtcNow - _lastHostFrame < TimeSpan.FromMilliseconds(150))
                    Thread.Sleep(20);
                string message;
                lock (_notifications)
                {
                    if (_notifications.Count == 0) return;
                    message = _notifications.Peek();
                }
                try { SendFrame(message); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
                lock (_notifications)
                {
                    _notifications.Dequeue();
                    if (_notifications.Count == 0) return;
                }
            }
        }

        private void SendFrame(string message)
        {
            lock (_sendLock)
            {
                var frame = Codec.Frame(message);
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    _ackReceived.Reset();
                    _stream.Write(frame, 0, frame.Length);
                    if (_ackReceived.WaitOne(3000) && !_nakReceived) return;
                }
            }
        }

        private readonly object _answerLock = new object();

        private void Answer(string message)
        {
            lock (_answerLock)
            {
                try { AnswerMessage(message); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
                finally { Interlocked.Decrement(ref _pendingAnswers); }
            }
        }

        private void AnswerMessage(string message)
        {
            var f = Codec.Split(message, out string id);
            string F(int i) => i < f.Length ? f[i] : "";
            switch (id)
            {
                case "00.": // offline
                    ResetTransaction();
                    Send("00.", "1");
                    break;
                case "04.": // payment type
                    _paymentType = F(1);
                    Send("04.", F(0), F(1));
                    break;
                case "07.": // unit data
                    Send("07.", Setting("Device", "Manufacture"), Setting("Device", "Model"), Setting("Device", "SerialNumber"),
                        Setting("Device", "ManufacturingSerialNumber"), Setting("Device", "ApplicationVersion"), Setting("Device", "OsVersion"),
                        Setting("Device", "EmvKernelType"), "", "", "", "", "", "", "");
                    break;
                case "08.": // health statistics
                    Send("08.", Setting("Device", "ManufactureDate"), _swipes.ToString(), _inserts.ToString());
                    break;
                case "13.": // amount
                    _tags["9F02"] = long.Parse(F(0) == "" ? "0" : F(0)).ToString("D12");
                    _tags["9F03"] = long.Parse(F(1) == "" ? "0" : F(1)).ToString("D12");
                    if (_emvStage == "prepared") RequestAuthorization(); // the card data is read: the amount lets the flow go on
                    break;
                case "14.": // transaction type
                    _tags["9C"] = F(0) == "03" ? "20" : "00";
                    break;
                case "15.": // soft reset; clearing the line items (8) leaves the transaction going
                    if (F(0) != "8") _emvStage = "";
                    break;
                case "20.": // signature: blocks made of the cardholder name's strokes
                    var blocks = SignatureBlocks();
                    for (int i = 0; i < blocks.Count; i++) _variables[(700 + i).ToString()] = blocks[i];
                    Send("20.", "0", blocks.Count.ToString());
                    break;
                case "21.": // numeric input
                    Send("21.", "0", FormKey("NumericInput"));
                    break;
                case "23.": // card read
                    ReadCard(F(2));
                    break;
                case "24.": // form entry: the customer's key when the form waits for one
                    if (F(1) == "1")
                    {
                        var key = FormKey(F(0)).Split(',');
                        Notify("24.", key);
                    }
                    break;
                case "28.":
                    _variables[F(0)] = F(1);
                    Send("28.", "0");
                    break;
                case "29.":
                    Send("29.", "0", F(0), Variable(F(0)));
                    break;
                case "31.": // PIN entry: an ISO format 0 PIN block of the settings' PIN and the account
                    Send("31.", "0", PinBlock(F(0) == "" ? Setting("Card", "Pan") : F(0)), Setting("Keys", "Ksn"));
                    break;
                case "33.00.": // EMV transaction initiation
                    Send("33.00.", "0");
                    if (_cardInserted) PrepareTransaction();
                    break;
                case "33.01.": // card and transaction status
                    Send("33.01.", _cardInserted ? "I" : "-", _emvStage == "" ? "-" : _emvStage == "prepared" ? "H" : "R");
                    break;
                case "33.04.": // the host's answer: the card decides
                    Codec.ReadTags(f.Skip(1), _tags);
                    Confirm();
                    break;
                case "33.09.": // set EMV data, resume or cancel
                    Codec.ReadTags(f.Skip(1), _tags);
                    Send("33.09.", "0");
                    var type = F(0).Length > 0 ? F(0)[0] : 'T';
                    if (type == 'C') _emvStage = "";
                    else if (type == 'A' && _emvStage != "") Confirm(true);
                    else if ("JRG".IndexOf(type) >= 0 && _emvStage == "prepared") RequestAuthorization();
                    break;
                case "33.10.": // get EMV data
                    var wanted = f.Skip(1).Where(t => t != "").Select(t => t.Length % 2 == 1 ? t.Substring(1) : t).ToList();
                    var tags = _tags.Where(t => wanted.Count == 0 || wanted.Contains(t.Key)).Select(t => Codec.Tag(t.Key, t.Value));
                    Send("33.10.", new[] { "0" }.Concat(tags).ToArray());
                    break;
                case "51.": // beep
                    break;
                case "60.":
                    _config[F(0) + "_" + F(1)] = F(2);
                    Send("60.", "0");
                    break;
                case "61.":
                    _config.TryGetValue(F(0) + "_" + F(1), out string value);
                    Send("61.", "0", F(0), F(1), value ?? "");
                    break;
                case "62.": // file write in packets: 0 first, 1 data, 2 last, 3 single
                    if (F(0) == "0" || F(0) == "3") _file.Clear();
                    for (int i = 0; i + 1 < F(3).Length; i += 2) _file.Add(Convert.ToByte(F(3).Substring(i, 2), 16));
                    if (F(0) == "2" || F(0) == "3") Files[F(2)] = _file.ToArray();
                    Send("62.", "0");
                    break;
                case "70.":
                    Send("70.", "0");
                    break;
                case "96.":
                    Send("96.", "0");
                    break;
                case "97.": // reboot: the connection drops
                    ResetTransaction();
                    Thread.Sleep(100);
                    _stream.Close();
                    break;
            }
        }

        private void ResetTransaction()
        {
            _emvStage = "";
            _tags.Clear();
        }

        private void ReadCard(string enabledDevices)
        {
            // No card presented: the read waits until the host ends it (a cancel's soft reset).
            if (Setting("Card", "Entry").Equals("None", StringComparison.OrdinalIgnoreCase))
                return;
            string pan = Setting("Card", "Pan"), expiry = Setting("Card", "Expiry"), service = Setting("Card", "ServiceCode");
            // Keyed entry only: the customer keys the card's number and expiry, sent in track 2 form with no service code of its own.
            if (enabledDevices == "H")
            {
                Send("23.", "0", "H", "", pan + "=" + expiry + "000", "");
                return;
            }
            bool chip = Setting("Card", "Entry").Equals("Chip", StringComparison.OrdinalIgnoreCase) && enabledDevices.Contains("S");
            if (chip)
            {
                _cardInserted = true;
                _inserts++;
                Send("23.", "0", "S", "", "", "");
                return;
            }
            _swipes++;
            Send("23.", "0", "M", "B" + pan + "^" + Setting("Card", "Name") + "^" + expiry + service + "0000000000",
                pan + "=" + expiry + service + "0000000000", "");
        }

        /// <summary>After 33.00 on an inserted card: the card's data (33.02).</summary>
        private void PrepareTransaction()
        {
            string pan = Setting("Card", "Pan"), expiry = Setting("Card", "Expiry");
            _tags["5A"] = pan.Length % 2 == 1 ? pan + "F" : pan;
            _tags["57"] = (pan + "D" + expiry + Setting("Card", "ServiceCode") + "00000000F").Substring(0, ((pan.Length + 16) / 2) * 2);
            _tags["5F24"] = expiry + "31";
            _tags["5F30"] = "0" + Setting("Card", "ServiceCode");
            _tags["5F20"] = string.Concat(Encoding.ASCII.GetBytes(Setting("Card", "Name")).Select(b => b.ToString("X2")));
            _tags["84"] = _tags["4F"] = _tags["9F06"] = Setting("Card", "Aid");
            foreach (var tag in Section("Tags")) _tags[tag.Key] = tag.Value;
            _tags["82"] = "1800";
            _tags["9F36"] = "0001";
            _emvStage = "prepared";
            Notify("33.02.", new[] { "0" }.Concat(new[] { "5A", "57", "5F24", "5F30", "5F20", "84", "4F" }.Select(t => Codec.Tag(t, _tags[t]))).ToArray());
        }

        /// <summary>After the host resumed the flow with the amount set: the authorization request (33.03).</summary>
        private void RequestAuthorization()
        {
            _tags["95"] = "0000008000";
            _tags["9B"] = "E800";
            _tags["9F27"] = "80";
            _tags["9F26"] = Cryptogram("80");
            _tags["9F10"] = "06010A03A00000";
            _tags["9F37"] = Cryptogram("UN").Substring(0, 8);
            _tags["9A"] = DateTime.Now.ToString("yyMMdd");
            _tags["5F2A"] = _tags["9F1A"] = "0840";
            if (!_tags.ContainsKey("9C")) _tags["9C"] = "00";
            _emvStage = "authorization";
            var sent = new[] { "9F02", "9F03", "9F26", "9F27", "95", "9B", "9F10", "9F36", "9F37", "9A", "9C", "5F2A", "9F1A", "82" };
            Notify("33.03.", new[] { "0" }.Concat(sent.Where(_tags.ContainsKey).Select(t => Codec.Tag(t, _tags[t]))).ToArray());
            // A refund outside the full EMV refund flow (configuration 11, index 1 for debit, 2 for
            // the others: character 55 not "1") ends on the card's data: the customer takes the card out.
            _config.TryGetValue(_paymentType == "A" ? "0011_0001" : "0011_0002", out string flow);
            if (_tags["9C"] == "20" && (flow == null || flow.Length < 55 || flow[54] != '1'))
            {
                _emvStage = "";
                _cardInserted = false;
                Notify("09.", "R");
            }
        }

        /// <summary>The card's decision (33.05): approved (TC) when the host answered "00", else declined (AAC); then the card is removed (09).</summary>
        private void Confirm(bool decline = false)
        {
            bool approved = !decline && _tags.TryGetValue("8A", out string arc) && arc == "3030"
                && !Setting("Card", "Decision").Equals("Decline", StringComparison.OrdinalIgnoreCase);
            _tags["9F27"] = approved ? "40" : "00";
            _tags["9F26"] = Cryptogram(_tags["9F27"]);
            _tags["1003"] = approved ? "41" : "44";
            _emvStage = "";
            var sent = new[] { "8A", "9F27", "9F26", "95", "9B", "1003" };
            Notify("33.05.", new[] { "0" }.Concat(sent.Where(_tags.ContainsKey).Select(t => Codec.Tag(t, _tags[t]))).ToArray());
            _cardInserted = false;
            Notify("09.", "R");
        }

        /// <summary>An 8-byte cryptogram made from the card's key, the amount and the decision.</summary>
        private string Cryptogram(string kind)
        {
            _tags.TryGetValue("9F02", out string amount);
            var seed = Setting("Card", "Cryptogram") + amount + kind + Setting("Card", "Pan");
            ulong hash = 14695981039346656037UL;
            foreach (char c in seed) hash = (hash ^ c) * 1099511628211UL;
            return hash.ToString("X16");
        }

        private string PinBlock(string account)
        {
            string pin = Setting("Card", "Pin");
            string pinField = ("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
            string digits = new string(account.Where(char.IsDigit).ToArray());
            string panField = "0000" + (digits.Length > 12 ? digits.Substring(digits.Length - 13, 12) : digits.PadLeft(12, '0'));
            return string.Concat(Enumerable.Range(0, 16).Select(i => (Convert.ToInt32(pinField[i].ToString(), 16) ^ Convert.ToInt32(panField[i].ToString(), 16)).ToString("X")));
        }

        /// <summary>The name's strokes, one 3-byte point per letter, in hex blocks of 32 bytes.</summary>
        private List<string> SignatureBlocks()
        {
            var name = Setting("Card", "Name");
            var points = string.Concat(name.Select((c, i) => (i * 8).ToString("X2") + ((c * 3) % 256).ToString("X2") + "00"));
            var blocks = new List<string>();
            for (int i = 0; i < points.Length; i += 64) blocks.Add(points.Substring(i, Math.Min(64, points.Length - i)));
            return blocks;
        }

        private string Variable(string id)
        {
            if (_variables.TryGetValue(id, out string value)) return value;
            switch (id)
            {
                case "259": return Setting("Device", "SerialNumber");
                case "605": return Setting("Card", "Aid");
                case "810": return Setting("Keys", "KeySlots").Replace("|", "\n");
                default: return "";
            }
        }

        private string FormKey(string form)
        {
            var keys = Section("Forms");
            if (!keys.TryGetValue(form, out string key)) keys.TryGetValue("Default", out key);
            return (key ?? "\\r").Replace("\\r", "\r").Replace("\\e", "\u001B");
        }

        private Dictionary<string, string> Section(string name) =>
            _settings.TryGetValue(name, out var section) ? section : new Dictionary<string, string>();

        private string Setting(string section, string key, string fallback = "") =>
            Section(section).TryGetValue(key, out string value) ? value : fallback;

        private static Dictionary<string, Dictionary<string, string>> ReadSettings(string file)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';') continue;
                if (line[0] == '[') { result[line.Trim('[', ']')] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }
    }
}
