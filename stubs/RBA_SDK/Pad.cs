// Stand-in pad behind the RBA_SDK stand-in (the vendor SDK and its pads cannot be had here): it answers
// each message from the parameters it was sent, keeps its DFS configuration, variables and files in
// memory, and raises its own messages (card read, form keys, input, signature, EMV steps) through
// pinpadHandler as a pad would. The unit data, the card presented and the keys pressed come from
// RBA_SDK.ini beside this assembly.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RBA_SDK
{
    internal class Pad : IDisposable
    {
        // The parameters and tags of the pad message being raised, read by GetParam on the thread that
        // runs pinpadHandler; other threads read the reply to the last message sent.
        [ThreadStatic] private static Reply _event;

        private class Reply
        {
            public readonly Dictionary<PARAMETER_ID, Queue<string>> Parameters = new Dictionary<PARAMETER_ID, Queue<string>>();
            public readonly Queue<KeyValuePair<int, byte[]>> Tags = new Queue<KeyValuePair<int, byte[]>>();

            public Reply Add(PARAMETER_ID id, string value)
            {
                if (!Parameters.ContainsKey(id)) Parameters[id] = new Queue<string>();
                Parameters[id].Enqueue(value ?? "");
                return this;
            }

            public Reply Tag(int tag, string hex)
            {
                Tags.Enqueue(new KeyValuePair<int, byte[]>(tag, Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray()));
                return this;
            }
        }

        private readonly RBA_API.RBASDK _sdk;
        private readonly Dictionary<string, Dictionary<string, string>> _settings;
        private readonly Dictionary<string, string> _dfs = new Dictionary<string, string>();
        private readonly Dictionary<int, string> _variables = new Dictionary<int, string>();
        private readonly Dictionary<string, MemoryStream> _files = new Dictionary<string, MemoryStream>();
        private readonly List<KeyValuePair<PARAMETER_ID, object>> _request = new List<KeyValuePair<PARAMETER_ID, object>>();
        private readonly List<KeyValuePair<int, byte[]>> _requestTags = new List<KeyValuePair<int, byte[]>>();
        private readonly BlockingCollection<Action> _events = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private Reply _reply = new Reply();
        private string _fileName;
        private int _cardRead;
        private string _pan;
        private decimal _amount;

        internal Pad(RBA_API.RBASDK sdk)
        {
            _sdk = sdk;
            _settings = ReadSettings(Path.Combine(Path.GetDirectoryName(typeof(Pad).Assembly.Location), "RBA_SDK.ini"));
            foreach (var entry in Section("DFS"))
                _dfs[entry.Key] = entry.Value;
            foreach (var entry in Section("Variables"))
                _variables[int.Parse(entry.Key)] = entry.Value;
            _thread = new Thread(RaiseEvents) { IsBackground = true, Name = "Pad" };
            _thread.Start();
        }

        public void Dispose()
        {
            _events.CompleteAdding();
        }

        private Dictionary<string, string> Section(string name)
        {
            Dictionary<string, string> section;
            return _settings.TryGetValue(name, out section) ? section : new Dictionary<string, string>();
        }

        private string Setting(string section, string key, string defaultValue = "")
        {
            string value;
            return Section(section).TryGetValue(key, out value) ? value : defaultValue;
        }

        private static Dictionary<string, Dictionary<string, string>> ReadSettings(string path)
        {
            var settings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    settings[line.Substring(1, line.Length - 2)] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (line.Length > 0 && !line.StartsWith(";") && line.Contains("="))
                    section[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            return settings;
        }

        #region Messages to the pad

        internal ERROR_ID SetParam(PARAMETER_ID id, object value, bool add)
        {
            lock (_request)
            {
                if (!add) _request.RemoveAll(p => p.Key == id);
                _request.Add(new KeyValuePair<PARAMETER_ID, object>(id, value));
            }
            return ERROR_ID.RBA_OK;
        }

        internal ERROR_ID AddTag(int tag, byte[] value)
        {
            lock (_request) _requestTags.Add(new KeyValuePair<int, byte[]>(tag, value));
            return ERROR_ID.RBA_OK;
        }

        private List<string> Values(List<KeyValuePair<PARAMETER_ID, object>> request, PARAMETER_ID id)
        {
            return request.Where(p => p.Key == id).Select(p => p.Value as string ?? Encoding.ASCII.GetString((byte[])p.Value)).ToList();
        }

        private string Value(List<KeyValuePair<PARAMETER_ID, object>> request, PARAMETER_ID id)
        {
            return Values(request, id).FirstOrDefault() ?? "";
        }

        internal ERROR_ID Process(MESSAGE_ID msg)
        {
            List<KeyValuePair<PARAMETER_ID, object>> request;
            List<KeyValuePair<int, byte[]>> tags;
            lock (_request)
            {
                request = _request.ToList();
                tags = _requestTags.ToList();
                _request.Clear();
                _requestTags.Clear();
            }
            _sdk.Log(string.Format("==> {0} {1}", msg, string.Join(" ", request.Select(p => p.Key + "=" + (p.Value as string ?? "[" + ((byte[])p.Value).Length + " bytes]")))));

            var reply = new Reply();
            switch (msg)
            {
                case MESSAGE_ID.M07_UNIT_DATA:
                    foreach (var id in new[] { "MANUFACTURE", "DEVICE", "UNIT_SERIAL_NUMBER", "MANUFACTURING_SERIAL_NUMBER", "MOB_DEV_BATTERY_LEVEL", "EMV_DC_KERNEL_TYPE", "CLESS_INTERFACE_IS_SUPPORTED",
                        "CLESS_EXPRESSPAY_V2_KERNEL_TYPE", "CLESS_EXPRESSPAY_V3_KERNEL_TYPE", "CLESS_DISCOVER_KERNEL_TYPE", "CLESS_INTERAC_KERNEL_TYPE", "CLESS_PAYPASS_V3_KERNEL_TYPE", "CLESS_PAYPASS_V3_APP_TYPE", "CLESS_VISA_PAYWAVE_KERNEL_TYPE" })
                        reply.Add((PARAMETER_ID)Enum.Parse(typeof(PARAMETER_ID), "P07_RES_" + id), Setting("Pad", id, "NONE"));
                    break;
                case MESSAGE_ID.M08_HEALTH_STAT:
                    reply.Add(PARAMETER_ID.P08_RES_MANUFACTURE_DATE, Setting("Pad", "MANUFACTURE_DATE"))
                         .Add(PARAMETER_ID.P08_RES_COUNT_SWIPES, "0").Add(PARAMETER_ID.P08_RES_COUNT_RESETS, "0");
                    break;
                case MESSAGE_ID.MSG_APPLICATION_ID:
                    reply.Add(PARAMETER_ID.RES_APPLICATION_IDENTIFIER, Setting("Pad", "RBA_VERSION"));
                    break;
                case MESSAGE_ID.M61_CONFIGURATION_READ:
                    {
                        var groups = Values(request, PARAMETER_ID.DFS_GROUP);
                        var indexes = Values(request, PARAMETER_ID.DFS_INDEX);
                        reply.Add(PARAMETER_ID.P61_RES_STATUS, "2");
                        for (int i = 0; i < groups.Count; i++)
                        {
                            string value;
                            reply.Add(PARAMETER_ID.DFS_GROUP, groups[i]).Add(PARAMETER_ID.DFS_INDEX, indexes[i])
                                 .Add(PARAMETER_ID.DFS_VALUE_STRING, _dfs.TryGetValue(groups[i] + "_" + indexes[i], out value) ? value : "0");
                        }
                    }
                    break;
                case MESSAGE_ID.M60_CONFIGURATION_WRITE:
                    {
                        var groups = Values(request, PARAMETER_ID.DFS_GROUP);
                        var indexes = Values(request, PARAMETER_ID.DFS_INDEX);
                        var values = Values(request, PARAMETER_ID.DFS_VALUE_STRING);
                        for (int i = 0; i < groups.Count; i++)
                            _dfs[groups[i] + "_" + indexes[i]] = values[i];
                        reply.Add(PARAMETER_ID.P60_RES_STATUS, "2");
                    }
                    break;
                case MESSAGE_ID.M28_RUN_VARIABLE_SCRIPT:
                    _variables[int.Parse(Value(request, PARAMETER_ID.P183_VAR_ID))] = Value(request, PARAMETER_ID.P184_VAR_VALUE);
                    break;
                case MESSAGE_ID.M29_GET_VARIABLE_REQ:
                    {
                        var id = Value(request, PARAMETER_ID.P187_VAR_ID);
                        reply.Add(PARAMETER_ID.P188_GET_VAR_RESP_ID, id).Add(PARAMETER_ID.P189_GET_VAR_RESP_SUCC, "2").Add(PARAMETER_ID.P190_GET_VAR_RESP_VALUE, Variable(int.Parse(id)));
                    }
                    break;
                case MESSAGE_ID.M29_GET_VARIABLE:
                    {
                        var id = Value(request, PARAMETER_ID.P29_REQ_VARIABLE_ID);
                        reply.Add(PARAMETER_ID.P29_RES_STATUS, "2").Add(PARAMETER_ID.P29_RES_VARIABLE_ID, id).Add(PARAMETER_ID.P29_RES_VARIABLE_DATA, Variable(int.Parse(id)));
                    }
                    break;
                case MESSAGE_ID.M13_AMOUNT:
                    _amount = long.Parse(Value(request, PARAMETER_ID.P13_REQ_AMOUNT)) / 100m;
                    break;
                case MESSAGE_ID.M15_SOFT_RESET:
                case MESSAGE_ID.MSG_SERIAL_RESET:
                case MESSAGE_ID.MSG_OFFLINE_CMDS:
                    // These end the card entry the pad is waiting for, except the reset of the line
                    // item display (type 15).
                    if (Value(request, PARAMETER_ID.P15_REQ_RESET_TYPE) != "15")
                        Interlocked.Increment(ref _cardRead);
                    break;
                case MESSAGE_ID.RBA_TEST_API:
                    ReadCard(Value(request, PARAMETER_ID.P23_REQ_ENABLE_DEVICES));
                    break;
                case MESSAGE_ID.MSG_SERVICE:
                    {
                        var form = Value(request, PARAMETER_ID.P24_REQ_FORM_NAME);
                        // Message screens (MSG*.K3Z) wait for no key.
                        if (!form.StartsWith("MSG", StringComparison.OrdinalIgnoreCase))
                        {
                            var key = Setting("Keys", form, Setting("Keys", "Form", "Y"));
                            var answer = new Reply().Add(PARAMETER_ID.PID_FORM_ENTRY_EXIT_TYPE, "0").Add(PARAMETER_ID.PID_FORM_ENTRY_EXIT_CHAR, key);
                            var ids = Values(request, PARAMETER_ID.ACTION_OPTION_INDEX);
                            var states = Values(request, PARAMETER_ID.ACTION_OPTION_STATE);
                            for (int i = 0; i < 10; i++)
                                answer.Add(PARAMETER_ID.ACTION_OPTION_INDEX, i < ids.Count ? ids[i] : "").Add(PARAMETER_ID.ACTION_OPTION_STATE, i < states.Count ? states[i] : "");
                            Raise(MESSAGE_ID.MSG_SERVICE, answer);
                        }
                    }
                    break;
                case MESSAGE_ID.MSG_NUMERIC_INPUT:
                    Raise(MESSAGE_ID.MSG_NUMERIC_INPUT, new Reply().Add(PARAMETER_ID.PID_EXIT_TYPE_EX, "0").Add(PARAMETER_ID.PID_INTEGER_VALUE_EX, Setting("Keys", "Numeric", "0")));
                    break;
                case MESSAGE_ID.MESSAGE_ID_SAI:
                    reply.Add(PARAMETER_ID.PARAM_ID_SAI_EXIT_TYPE, "0").Add(PARAMETER_ID.PARAM_ID_SAI_DATA, Setting("Keys", "Alpha"));
                    break;
                case MESSAGE_ID.MESSAGE_ID_FORM_TC:
                    reply.Add(PARAMETER_ID.PARAM_ID_TC_EXIT_TYPE, "0").Add(PARAMETER_ID.PARAM_ID_TC_EXIT_CODE, Setting("Keys", "TermsAndConditions", "1"));
                    break;
                case MESSAGE_ID.MSG_E_SIGNATURE:
                    {
                        // The customer's signature is kept as variables: its size, its block count and
                        // up to ten blocks.
                        var signature = Setting("Keys", "Signature", "0,0;10,10;20,5");
                        var blocks = Enumerable.Range(0, (signature.Length + 99) / 100).Select(i => signature.Substring(i * 100, Math.Min(100, signature.Length - i * 100))).ToList();
                        _variables[713] = signature.Length.ToString();
                        _variables[712] = blocks.Count.ToString();
                        for (int i = 0; i < blocks.Count; i++)
                            _variables[700 + i] = blocks[i];
                        Raise(MESSAGE_ID.MSG_E_SIGNATURE, new Reply().Add(PARAMETER_ID.SIGNATURE_STATUS, "0"));
                    }
                    break;
                case MESSAGE_ID.M31_PIN_ENTRY:
                    {
                        // The PIN block (the PIN field XOR the account field, ISO format 0) followed by
                        // the 20-digit KSN of the settings.
                        string pin = Setting("Keys", "PIN", "1234"), account = Value(request, PARAMETER_ID.P195_KEK_ID);
                        string pinField = ("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
                        string accountField = ("0000" + account.Substring(Math.Max(0, account.Length - 13), Math.Min(12, Math.Max(0, account.Length - 1)))).PadRight(16, '0');
                        // A real PIN pad never hands out a clear PIN block; it sends the ISO
                        // format 0 block encrypted under a DUKPT key, with the KSN naming that
                        // key. This stub sends the clear XOR instead. For example, PIN 1234 and
                        // account 4111111111111111 give the PIN field 041234FFFFFFFFFF and the
                        // account field 0000111111111111. Their XOR, 041225EEEEEEEEEE, goes out
                        // followed by the settings' KSN.
                        string block = string.Concat(Enumerable.Range(0, 16).Select(i => (Convert.ToInt32(pinField.Substring(i, 1), 16) ^ Convert.ToInt32(accountField.Substring(i, 1), 16)).ToString("X")));
                        Raise(MESSAGE_ID.MSG_PIN_ENTRY, new Reply().Add(PARAMETER_ID.PID_PI_STATUS, "0").Add(PARAMETER_ID.P197_ENCRYPTED_PIN, block + Setting("Keys", "KSN", "FFFF9876543210E00001")).Add(PARAMETER_ID.P198_KSNID, ""));
                    }
                    break;
                case MESSAGE_ID.M62_FILE_WRITE:
                    {
                        var option = Value(request, PARAMETER_ID.P286_FILE_OPTION);
                        if (option == "0" || option == "1")
                        {
                            _fileName = Value(request, PARAMETER_ID.P292_FILE_NAME);
                            _files[_fileName] = new MemoryStream();
                        }
                        var data = request.Where(p => p.Key == PARAMETER_ID.P293_FILE_DATA).Select(p => p.Value as byte[]).FirstOrDefault();
                        if (data != null && _fileName != null)
                            _files[_fileName].Write(data, 0, data.Length);
                        reply.Add(PARAMETER_ID.P295_FILE_RESPCODE, _fileName != null || option == "9" ? "0" : "1").Add(PARAMETER_ID.P296_FILE_RESPTYPE, option);
                    }
                    break;
                case MESSAGE_ID.M97_REBOOT:
                    Raise(() => _sdk.Disconnect());
                    break;
                case MESSAGE_ID.MID_EMV_TRANSACTION_INITIATION:
                    reply.Add(PARAMETER_ID.PID_EMV_TRANSACTION_RESULT_STEP_A_TAG_DF1F, "0").Add(PARAMETER_ID.PID_RETURN_CODE_TAG_DF8A, "0").Add(PARAMETER_ID.PID_EMV_NEXT_STEP_LIST, "");
                    _quickChip = Value(request, PARAMETER_ID.PID_EMV_SUSPEND_STEP_LIST).Contains("U");
                    Emv();
                    break;
                case MESSAGE_ID.M33_09_EMV_SET_TAG_DATA:
                    reply.Add(PARAMETER_ID.P538_TIMEOUT, "0").Add(PARAMETER_ID.P539_OPTIONS, "0").Add(PARAMETER_ID.P540_EMV_COMMAND, Value(request, PARAMETER_ID.P536_EMV_COMMAND));
                    EmvAuthorization();
                    break;
                case MESSAGE_ID.M33_04_EMV_AUTHORIZATION_RESPONSE:
                    EmvCompletion(tags);
                    break;
            }
            _reply = reply;
            return ERROR_ID.RBA_OK;
        }

        private string Variable(int id)
        {
            string value;
            if (_variables.TryGetValue(id, out value)) return value;
            switch (id)
            {
                case 401: return _pan ?? Setting("Card", "PAN");
                case 413: return Setting("Card", "ServiceCode", "101");
            }
            return "";
        }

        #endregion

        #region Messages from the pad

        private void Raise(MESSAGE_ID msg, Reply reply)
        {
            Raise(() =>
            {
                _event = reply;
                try
                {
                    _sdk.Log("<== " + msg + " " + string.Join(" ", reply.Parameters.Select(p => p.Key + "=" + string.Join(",", p.Value))));
                    _sdk.pinpadHandler?.Invoke(msg);
                }
                finally
                {
                    _event = null;
                }
            });
        }

        private void Raise(Action action)
        {
            if (!_events.IsAddingCompleted)
                _events.Add(action);
        }

        private void RaiseEvents()
        {
            int delay = int.Parse(Setting("Pad", "ReplyDelay", "50"));
            foreach (var action in _events.GetConsumingEnumerable())
            {
                Thread.Sleep(delay);
                try { action(); }
                catch (Exception ex) { _sdk.Log("pad event failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Presents the card of the settings after its delay, unless a reset or an offline message
        /// came first.
        /// </summary>
        private void ReadCard(string devices)
        {
            int read = Interlocked.Increment(ref _cardRead);
            string source = Setting("Card", "Source", "M");
            int delay = int.Parse(Setting("Card", "Delay", "200"));
            new Thread(() =>
            {
                Thread.Sleep(delay);
                if (read != _cardRead) return;
                var reply = new Reply();
                // Manual entry: the keyed number, expiry (YYMM) and CVV in track 2 form.
                _pan = devices.Contains("H") && !devices.Contains(source) ? Setting("Keys", "CardNumber") : null;
                if (_pan != null)
                    reply.Add(PARAMETER_ID.PID_CARD_READ_RESULT, "0").Add(PARAMETER_ID.PID_CARD_SOURCE, "H").Add(PARAMETER_ID.PID_TRACK1_DATA_EX, "")
                         .Add(PARAMETER_ID.PID_TRACK2_DATA_EX, _pan + "=" + Setting("Keys", "Expiry") + "000000" + Setting("Keys", "CVV") + "000").Add(PARAMETER_ID.PID_TRACK3_DATA_EX, "");
                else if (devices.Length > 0 && !devices.Contains(source))
                    reply.Add(PARAMETER_ID.PID_CARD_READ_RESULT, "2").Add(PARAMETER_ID.PID_CARD_SOURCE, source);
                else
                    reply.Add(PARAMETER_ID.PID_CARD_READ_RESULT, "0").Add(PARAMETER_ID.PID_CARD_SOURCE, source)
                         .Add(PARAMETER_ID.PID_TRACK1_DATA_EX, source == "S" ? "" : Setting("Card", "Track1"))
                         .Add(PARAMETER_ID.PID_TRACK2_DATA_EX, source == "S" ? "" : Setting("Card", "Track2"))
                         .Add(PARAMETER_ID.PID_TRACK3_DATA_EX, "");
                Raise(MESSAGE_ID.RBA_TEST_API, reply);
            }) { IsBackground = true }.Start();
        }

        #endregion

        #region EMV

        private int _emvStep;
        private bool _quickChip;

        private Reply Status(string step)
        {
            var reply = new Reply();
            foreach (PARAMETER_ID id in Enum.GetValues(typeof(PARAMETER_ID)))
            {
                var name = id.ToString();
                int number;
                if (name.Length > 4 && int.TryParse(name.Substring(1, 3), out number) && number >= 454 && number <= 490)
                    reply.Add(id, id == PARAMETER_ID.P485_19TH_STEP ? step : "-");
            }
            return reply;
        }

        private Reply CardTags(Reply reply)
        {
            string pan = Setting("Card", "PAN"), expiry = Setting("Card", "Expiry", "281231");
            return reply.Tag(0x4F, Setting("Card", "AID")).Tag(0x84, Setting("Card", "AID")).Tag(0x5A, pan)
                        .Tag(0x57, (pan + "D" + expiry.Substring(0, 4) + "1010000000000F").PadRight(38, 'F').Substring(0, 38))
                        .Tag(0x5F24, expiry).Tag(0x5F20, Hex(Setting("Card", "Name")));
        }

        private static string Hex(string text)
        {
            return string.Concat(Encoding.ASCII.GetBytes(text).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// The card is read: its track 2 equivalent data, then the kernel stops at step H for the
        /// host's options.
        /// </summary>
        private void Emv()
        {
            _emvStep = 1;
            Raise(MESSAGE_ID.MSG_EMV_EVENT_STATUS_39, CardTags(new Reply().Add(PARAMETER_ID.P491_TIMEOUT, "0").Add(PARAMETER_ID.P492_OPTIONS, "0").Add(PARAMETER_ID.P493_TRACK_2_EQUIVALENT_DATA, "")));
            Raise(MESSAGE_ID.MSG_EMV_EVENT_STATUS_34, Status("H"));
        }

        /// <summary>
        /// Once the host lets the kernel go on: amount confirmation (step I), then the authorization
        /// request (the card's cryptogram over the amount), then the wait for the host (step R); or,
        /// for a card set to decline offline, its decline.
        /// </summary>
        private void EmvAuthorization()
        {
            if (_emvStep != 1) return;
            _emvStep = 2;
            Raise(MESSAGE_ID.MSG_EMV_EVENT_STATUS_34, Status("I"));
            if (Setting("Card", "Cryptogram", "ARQC") == "AAC")
            {
                // The chip declines offline; the customer takes the card out half a second later.
                Raise(MESSAGE_ID.MSG_EMV_EVENT_STATUS_68, Confirmation("D", "Z1"));
                Raise(() => Thread.Sleep(500));
                Raise(MESSAGE_ID.MSG_SERIAL_PC_CMD_TRANSACT, new Reply().Add(PARAMETER_ID.PID_CARD_STATUS, "R").Add(PARAMETER_ID.PID_OVERALL_STATUS_EX, "0"));
                return;
            }
            if (_quickChip)
                Raise(MESSAGE_ID.MSG_EMV_EVENT_STATUS_68, Confirmation("C", "Z3"));
            Raise(() =>
            {
                var amount = ((long)(_amount * 100)).ToString("D12");
                // A card computes its ARQC with its own key over the EMV transaction data. Here
                // the eight bytes come from .NET string hash codes of the settings' PAN joined
                // with the 12-digit amount, and of the amount alone, so it is not a cryptogram a
                // card issuer could check.
                var arqc = string.Concat(BitConverter.GetBytes((Setting("Card", "PAN") + amount).GetHashCode()).Concat(BitConverter.GetBytes(amount.GetHashCode())).Select(b => b.ToString("X2")));
                var reply = CardTags(new Reply().Add(PARAMETER_ID.P495_TIMEOUT, "0").Add(PARAMETER_ID.P496_OPTIONS, "0").Add(PARAMETER_ID.P497_ONLINE_IST_DATA, ""))
                    .Tag(0x9F02, amount).Tag(0x9F26, arqc).Tag(0x9F27, "80").Tag(0x95, "0000000000").Tag(0x9F34, "1E0300").Tag(0x9A, DateTime.Now.ToString("yyMMdd")).Tag(0x9C, "00");
                _event = reply;
                try { _sdk.pinpadHandler?.Invoke(MESSAGE_ID.MSG_EMV_EVENT_STATUS_50); }
                finally { _event = null; }
            });
            Raise(MESSAGE_ID.MSG_EMV_EVENT_STATUS_34, Status(_quickChip ? "U" : "R"));
        }

        private Reply Confirmation(string decision, string code)
        {
            // Where a card would put its TC or AAC cryptogram in tag 9F26, this stub puts the
            // amount in cents as 16 hex digits. For example, 12.50 gives 00000000000004E2.
            return new Reply().Add(PARAMETER_ID.P506_TIMEOUT, "0").Add(PARAMETER_ID.P507_OPTIONS, "0").Add(PARAMETER_ID.P508_CONFIRMATION_CODE, decision)
                .Tag(0x1003, Hex(decision)).Tag(0x1010, Hex(decision == "D" ? "DECLN" : "APPRV")).Tag(0x8A, Hex(code)).Tag(0x95, "0000000000").Tag(0x9F26, ((long)(_amount * 100)).ToString("X16")).Tag(0x9F27, decision == "A" ? "40" : decision == "C" ? "80" : "00").Tag(0x9A, DateTime.Now.ToString("yyMMdd"));
        }

        /// <summary>
        /// The host's answer: the card approves when the host sent authorization response code
        /// "00" (tag 8A), and declines otherwise.
        /// </summary>
        private void EmvCompletion(List<KeyValuePair<int, byte[]>> tags)
        {
            if (_emvStep != 2) return;
            _emvStep = 3;
            var code = tags.Where(t => t.Key == 0x8A).Select(t => Encoding.ASCII.GetString(t.Value)).FirstOrDefault() ?? "";
            bool approved = code == "00";
            Raise(MESSAGE_ID.MSG_EMV_EVENT_STATUS_68, Confirmation(approved ? "A" : "D", code.PadLeft(2, 'Z')));
            // Then the customer takes the card out.
            Raise(MESSAGE_ID.MSG_SERIAL_PC_CMD_TRANSACT, new Reply().Add(PARAMETER_ID.PID_CARD_STATUS, "R").Add(PARAMETER_ID.PID_OVERALL_STATUS_EX, "0"));
        }

        #endregion

        internal string GetParam(PARAMETER_ID id, out ERROR_ID result)
        {
            Queue<string> values;
            var reply = _event ?? _reply;
            if (reply.Parameters.TryGetValue(id, out values) && values.Count > 0)
            {
                result = ERROR_ID.RBA_OK;
                return values.Count > 1 ? values.Dequeue() : values.Peek();
            }
            result = ERROR_ID.RESULT_ERROR;
            return "";
        }

        internal int NextTagLength(MESSAGE_ID msg)
        {
            var reply = _event ?? _reply;
            return reply.Tags.Count > 0 ? Math.Max(1, reply.Tags.Peek().Value.Length) : 0;
        }

        internal int NextTag(MESSAGE_ID msg, out byte[] value)
        {
            var tag = (_event ?? _reply).Tags.Dequeue();
            value = tag.Value;
            return tag.Key;
        }
    }
}
