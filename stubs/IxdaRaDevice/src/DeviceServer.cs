// Stand-in for the IxdaRa payment terminal (and the Ixdara of the same family, PrilaRo's, with its own
// settings file), for runs and tests on this machine: a TCP server on
// 127.0.0.1 that speaks the terminal's framing (2-byte length prefix, then STX + payload + ETX +
// LRC, or a lone ACK/NAK) and answers each command from what the command carries and from its
// settings file (the card presented, the keys pressed, the terminal's identity).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IxdaRaDevice
{
    public class DeviceServer
    {
        const char FS = '\x1C', RS = '\x1E';
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        TcpListener listener;
        Stream link;
        readonly object sendLock = new object();
        string formName = "";
        string lastCommand = "";
        int pending;    // bumped by S00 so a prompt still waiting for the customer is dropped
        int atc;

        /// <summary>
        /// Every command received, in order, for a caller that wants to see the traffic.
        /// </summary>
        public readonly List<string> Received = new List<string>();

        public int Port { get; private set; }

        public DeviceServer(string settingsFile)
        {
            foreach (string line in File.ReadAllLines(settingsFile))
            {
                int eq = line.IndexOf('=');
                if (!line.StartsWith(";") && eq > 0)
                    settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        string Setting(string key) { string v; return settings.TryGetValue(key, out v) ? v : ""; }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            try { link?.Close(); } catch { }
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            Stream s = link = client.GetStream();
            try
            {
                while (true)
                {
                    byte[] head = ReadExactly(s, 2);
                    byte[] unit = ReadExactly(s, head[0] * 256 + head[1]);
                    if (unit.Length < 4 || unit[0] != 0x02)
                        continue;   // the host's ACK or NAK of our frames
                    byte lrc = 0;
                    for (int i = 1; i < unit.Length - 1; i++)
                        lrc ^= unit[i];
                    if (lrc != unit[unit.Length - 1] || unit[unit.Length - 2] != 0x03)
                    {
                        SendUnit(new byte[] { 0x15 });
                        continue;
                    }
                    SendUnit(new byte[] { 0x06 });
                    string payload = Latin1.GetString(unit, 1, unit.Length - 3);
                    lock (Received) Received.Add(payload);
                    Answer(payload);
                    lastCommand = payload;
                }
            }
            catch
            {
                client.Close();
            }
        }

        static byte[] ReadExactly(Stream s, int count)
        {
            byte[] buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) throw new EndOfStreamException();
                got += n;
            }
            return buf;
        }

        void SendUnit(byte[] unit)
        {
            byte[] framed = new byte[unit.Length + 2];
            framed[0] = (byte)(unit.Length / 256);
            framed[1] = (byte)(unit.Length % 256);
            Array.Copy(unit, 0, framed, 2, unit.Length);
            lock (sendLock)
            {
                try { link.Write(framed, 0, framed.Length); }
                catch (Exception) { }   // the link has dropped (a restart); the answer is lost
            }
        }

        /// <summary>
        /// STX + payload + ETX + LRC (XOR of all after STX).
        /// </summary>
        void SendFrame(string payload)
        {
            byte[] body = Latin1.GetBytes(payload);
            byte[] unit = new byte[body.Length + 3];
            unit[0] = 0x02;
            Array.Copy(body, 0, unit, 1, body.Length);
            unit[unit.Length - 2] = 0x03;
            for (int i = 1; i < unit.Length - 1; i++)
                unit[unit.Length - 1] ^= unit[i];
            SendUnit(unit);
        }

        /// <summary>
        /// An immediate answer goes out shortly after the ACK; an answer that waits for the
        /// customer goes out after CardDelayMs, unless S00 cancels it meanwhile.
        /// </summary>
        void Later(string payload, bool customer)
        {
            int ticket = pending;
            int delay = customer ? int.Parse(Setting("CardDelayMs")) + 500 : 100;
            new Thread(() =>
            {
                Thread.Sleep(delay);
                if (!customer || ticket == pending)
                    SendFrame(payload);
            }) { IsBackground = true }.Start();
        }

        void Answer(string cmd)
        {
            string[] f = cmd.Split(FS);
            if (cmd.StartsWith("S95"))
                Later("00" + Setting("Model") + " XPI" + FS + Setting("AppVersion") + FS + "CORE 1.00" + Setting("EmvKernel").PadRight(9).Substring(0, 9) + Setting("Serial").PadRight(16)
                    + FS + "\tQT50010 " + "CTLS 3.2.1".PadRight(21) + FS, false);
            else if (cmd == "XVER")
                Later("XVER" + FS + "MODEL=" + Setting("Model") + FS + "OS=QT5000/RFS30100/X" + FS + "frmAgent:20102" + FS, false);
            else if (cmd.StartsWith("XBATCH"))
            {
                Later("XBATCH" + FS + string.Join(RS.ToString(), cmd.Substring(7).Split(RS).Select(c => FormAnswer(c))), false);
                if (cmd.Contains(RS + "S03"))
                    Signature();    // a form that captures the signature itself (S03 and S04 in its batch)
            }
            else if (cmd.StartsWith("XIFM") || cmd.StartsWith("XSPV") || cmd.StartsWith("XATT") || cmd.StartsWith("XCTT") || cmd.StartsWith("XALI") || cmd.StartsWith("XSFM") || cmd.StartsWith("XCLS"))
                Later(FormAnswer(cmd), false);
            else if (cmd.StartsWith("D"))
                Later(cmd.Substring(0, Math.Min(3, cmd.Length)) + "00", false);
            else if (cmd.StartsWith("S16"))
                CardEntry(f);
            else if (cmd.StartsWith("S20"))
                Later("00" + Setting("Track2") + FS + Setting("Track1") + FS + FS + Setting("Tapped") + FS, true);
            else if (cmd.StartsWith("Z62."))
                Later("73.00000" + Setting("Ksn") + PinBlock(f[0].Substring(4)), true);
            else if (cmd.StartsWith("S21"))
                Later(f[1] == "010" ? "00" + FS + Setting("CashbackCents") + FS : f[1] == "020" ? "00" + FS + Setting("TipCents") + FS : "00", true);
            else if (cmd.StartsWith("S11"))
                Later(Setting("ConfirmKey"), true);
            else if (cmd.StartsWith("S13"))
                Later(Setting("MenuKey"), true);
            else if (cmd == "E06")
                Later("E07" + Setting("EncryptionStatus") + "1" + FS + "2" + FS + Convert.ToBase64String(Xor(Latin1.GetBytes(Setting("Track2")), Setting("Ksn"))) + FS, false);
            else if (cmd == "S00")
            {
                pending++;
                if (lastCommand.StartsWith("S03") || lastCommand.StartsWith("S04"))
                    Signature();    // S00 after the signature's parameters (S03) and box (S04)
            }
            else if (cmd == "E00")
                Later("E01" + Setting("EncryptionStatus"), false);
            else if (cmd.StartsWith("XGPV"))
                Later(Variable(f[1]), false);
            else if (cmd.StartsWith("XGCD"))
                Later("XGCD" + FS + "1" + FS + Setting("KeyedPan") + FS + Setting("KeyedExpiry") + FS + Setting("KeyedCvv"), true);
            else if (cmd.StartsWith("SFL"))
                Later(StoreFile(f), false);
            else if (cmd.StartsWith("C21") || cmd.StartsWith("C25"))
                Later(cmd.Substring(0, 3) + "00", false);
            else if (cmd.StartsWith("F30"))
                Emv("F31", "00", CardTags(), true);
            else if (cmd.StartsWith("F32"))
                FirstCryptogram(Tags(cmd), "F33");
            else if ((cmd == "XRST" || cmd == "XRSTAPP") && Setting("RestartDropsLink") == "1")
                Restart();
            else if (cmd.StartsWith("C30") && Setting("Card") == "swipe")
                Emv("C31", "21", "", true);     // swiped: the tracks are read with S20
            else if (cmd.StartsWith("C30") || cmd.StartsWith("U00"))
                Emv("C31", "00", CardTags(), true);
            else if (cmd.StartsWith("C32"))
                FirstCryptogram(Tags(cmd));
            else if (cmd.StartsWith("C36"))
                Emv("C36", "00", RequestedTags(cmd), false);
            else if (cmd.StartsWith("C34"))
                SecondCryptogram(Tags(cmd));
            // Everything else (72, S09, S14, S0020, S0000, S03, S04, I02, XSDT, XBEL, and XRST and
            // XRSTAPP on a terminal whose settings keep the link) is done on
            // the ACK alone.
        }

        /// <summary>
        /// The chip card's data as the card read gives it.
        /// </summary>
        string CardTags()
        {
            return Tlv("4F", Setting("ChipAid")) + Tlv("50", Hex(Setting("ChipLabel"))) + Tlv("57", Setting("ChipTrack2"))
                + Tlv("5A", ChipPan().PadRight(ChipPan().Length + ChipPan().Length % 2, 'F')) + Tlv("5F24", ChipExpiry() + "31") + Tlv("5F20", Hex(Setting("ChipName"))) + Tlv("9F12", Hex(Setting("ChipLabel")));
        }

        /// <summary>
        /// XGPV file;key: the key's value from the settings, as key=value.
        /// </summary>
        string Variable(string name)
        {
            string key = name.Substring(name.IndexOf(';') + 1);
            return settings.ContainsKey(key) ? "XGPV" + FS + "1" + FS + key + "=" + Setting(key) : "XGPV" + FS + "0";
        }

        /// <summary>
        /// SFL name, overwrite, offset, total, Base64 packet: the packet joins the file at its
        /// offset; a packet out of order is refused.
        /// </summary>
        string StoreFile(string[] f)
        {
            byte[] packet = Convert.FromBase64String(f.Length > 5 ? f[5] : "");
            byte[] file;
            if (f[2] == "1" || !Files.TryGetValue(f[1], out file))
                file = new byte[0];
            if (int.Parse(f[3]) != file.Length)
                return "SFL" + FS + "0" + FS + "Packet out of order.";
            Files[f[1]] = file.Concat(packet).ToArray();
            return "SFL" + FS + "1";
        }

        /// <summary>
        /// The files stored on the terminal, by name.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        /// <summary>
        /// A terminal or its application restarting drops the link shortly after the ACK (when
        /// the settings say RestartDropsLink=1).
        /// </summary>
        void Restart()
        {
            Stream s = link;
            new Thread(() =>
            {
                Thread.Sleep(300);
                try { s.Close(); } catch { }
            }) { IsBackground = true }.Start();
        }

        string FormAnswer(string command)
        {
            string[] f = command.Split(FS);
            if (f[0] == "XIFM" && f.Length > 1)
                formName = f[1];
            if (f[0] == "XSFM" && Setting("TickCheckBox") != "")
                Later("XEVT" + FS + "6" + FS + Setting("TickCheckBox") + FS + "1" + FS + formName, true);
            if (f[0] == "XSFM" && Setting("PressButton") != "")
            {
                // The customer presses the button the settings name (after ticking the check box they name).
                string evt = "XEVT" + FS + "2" + FS + Setting("PressButton") + FS + Setting("PressValue") + FS + formName;
                Later(evt, true);
            }
            return f[0] + FS + "1";
        }

        void CardEntry(string[] f)
        {
            // Flags 011m: m = 1 keyed, 2 swipe, 3 either (the settings choose).
            char mode = f.Length > 1 && f[1].Length > 3 ? f[1][3] : '2';
            bool keyed = mode == '1' || mode == '3' && Setting("Entry").ToLower() == "keyed";
            if (keyed)
                Later("00" + Setting("KeyedPan") + FS + Setting("KeyedExpiry") + FS + "x" + (f.Length > 2 && f[2] == "1" ? Setting("KeyedCvv") : ""), true);
            else
                Later("00" + FS + FS + Setting("Track1") + Setting("Track2"), true);
        }

        /// <summary>
        /// Once the customer has signed: S01 (5-digit size, 4-digit packet size, format, endian,
        /// 3-digit resolution), then the signature in S02 packets: More flag, 4-digit length, data.
        /// </summary>
        void Signature()
        {
            string sig = "SIG:" + Setting("ChipName");
            new Thread(() =>
            {
                Thread.Sleep(int.Parse(Setting("CardDelayMs")) + 500);
                SendFrame("S01" + sig.Length.ToString("D5") + "0100" + "1" + "0" + "100");
                Thread.Sleep(400);
                SendFrame("S02N" + sig.Length.ToString("D4") + sig);
            }) { IsBackground = true }.Start();
        }

        void FirstCryptogram(Dictionary<string, string> tags, string answer = "C33")
        {
            atc++;
            bool decline = Setting("ChipDeclines") == "1";
            string amount = tags.ContainsKey("9F02") ? tags["9F02"] : "000000000000";
            // Signature flag, language, PIN result (0 entered, 1 not) and the PIN's KSN and block
            // come first, then the card's answer.
            bool pin = Setting("ChipPin") == "1";
            string tlv = Tlv("C1", Hex(Setting("ChipSignature"))) + Tlv("C2", Hex("EN")) + Tlv("C3", Hex(pin ? "0" : "1"))
                + (pin ? Tlv("C4", Hex(Setting("Ksn"))) + Tlv("C5", Hex(PinBlock(ChipPan()))) : "")
                + Tlv("9F27", decline ? "00" : "80") + Tlv("9F26", Cryptogram(amount)) + Tlv("95", "0000008000") + Tlv("9B", "E800")
                + Tlv("9F36", atc.ToString("X4")) + Tlv("9F34", pin ? "420300" : Setting("ChipSignature") == "1" ? "1E0300" : "1F0302")
                + Tlv("9FA006", Hex(pin ? "0" : "1"))
                + (tags.ContainsKey("C3") ? KnownTags(tags["C3"]) : "");   // the card's data the terminal asked for
            Emv(answer, "00", tlv, true);
        }

        void SecondCryptogram(Dictionary<string, string> tags)
        {
            // The card approves when the host did (C1 "00") with response code 8A "00", unless it
            // declines on its own.
            bool approved = tags.ContainsKey("C1") && tags["C1"] == Hex("00") && tags.ContainsKey("8A") && tags["8A"] == Hex("00") && Setting("ChipDeclines") != "1";
            Emv("C34", approved ? "00" : "21", Tlv("9F27", approved ? "40" : "00") + Tlv("9F26", Cryptogram(tags.ContainsKey("8A") ? tags["8A"] : "0000")) + Tlv("95", "0000008000")
                + Tlv("9B", "F800") + Tlv("9F36", atc.ToString("X4")) + Tlv("8A", tags.ContainsKey("8A") ? tags["8A"] : Hex("Z3"))
                + Tlv("9F10", "0110A00003220000000000000000000000FF"), false);
        }

        string RequestedTags(string cmd)
        {
            return KnownTags(Latin1.GetBytes(cmd.Substring(5)).Aggregate("", (a, b) => a + b.ToString("X2")));
        }

        /// <summary>
        /// The card's data for each tag in the hex list of tag ids that the card has.
        /// </summary>
        string KnownTags(string hex)
        {
            // The card's data (as C31 gives it) for each tag asked for that the card has.
            Dictionary<string, string> known = new Dictionary<string, string>
            {
                { "4F", Setting("ChipAid") }, { "50", Hex(Setting("ChipLabel")) }, { "57", Setting("ChipTrack2") }, { "5A", ChipPan() },
                { "5F24", ChipExpiry() + "31" }, { "5F20", Hex(Setting("ChipName")) }, { "5F2A", "0840" }, { "5F34", "01" }, { "82", "5C00" },
                { "84", Setting("ChipAid") }, { "95", "0000008000" }, { "9A", DateTime.Now.ToString("yyMMdd") }, { "9C", "00" }, { "9F1A", "0840" },
                { "9F36", atc.ToString("X4") }, { "9F37", (Setting("Serial") + "00000000").Substring(0, 8) },
                { "9F07", Setting("ChipAuc") }, { "5F28", "0840" }, { "5F2D", Hex("en") }, { "9F33", "E0F8C8" }, { "9F40", "F000F0A001" }
            };
            StringBuilder tlv = new StringBuilder();
            for (int pos = 0; pos + 2 <= hex.Length;)
            {
                int len = (Convert.ToByte(hex.Substring(pos, 2), 16) & 0x1F) == 0x1F ? 4 : 2;
                string tag = hex.Substring(pos, Math.Min(len, hex.Length - pos));
                pos += len;
                if (known.ContainsKey(tag))
                    tlv.Append(Tlv(tag, known[tag]));
            }
            return tlv.ToString();
        }

        /// <summary>
        /// "Cxx" + status + 2-byte length + TLV; a length byte that would read as ETX is avoided by
        /// padding with a filler tag. A card step waits for the customer.
        /// </summary>
        void Emv(string answer, string status, string tlvHex, bool customer)
        {
            int length = tlvHex.Length / 2;
            if (length % 256 == 3 || length / 256 == 3)
                tlvHex += Tlv("DF7F", "");
            byte[] tlv = Enumerable.Range(0, tlvHex.Length / 2).Select(i => Convert.ToByte(tlvHex.Substring(i * 2, 2), 16)).ToArray();
            Later(answer + status + (char)(tlv.Length / 256) + (char)(tlv.Length % 256) + Latin1.GetString(tlv), customer);
        }

        Dictionary<string, string> Tags(string cmd)
        {
            Dictionary<string, string> tags = new Dictionary<string, string>();
            byte[] b = Latin1.GetBytes(cmd.Substring(5));
            for (int pos = 0; pos < b.Length;)
            {
                // A tag goes on past its first byte when that ends in 1F, and past each later byte
                // whose top bit is set.
                int tagLen = 1;
                if ((b[pos] & 0x1F) == 0x1F)
                    while (pos + tagLen < b.Length && (b[pos + tagLen++] & 0x80) != 0) { }
                string tag = BitConverter.ToString(b, pos, Math.Min(tagLen, b.Length - pos)).Replace("-", "");
                pos += tagLen;
                if (pos >= b.Length) break;
                int len = b[pos++];
                if (len == 0x81) len = b[pos++];
                tags[tag] = BitConverter.ToString(b, pos, Math.Min(len, b.Length - pos)).Replace("-", "");
                pos += len;
            }
            return tags;
        }

        static string Tlv(string tag, string hexValue)
        {
            int len = hexValue.Length / 2;
            return tag + (len > 127 ? "81" : "") + len.ToString("X2") + hexValue;
        }

        static string Hex(string text)
        {
            return BitConverter.ToString(Latin1.GetBytes(text)).Replace("-", "");
        }

        string ChipPan() { string t2 = Setting("ChipTrack2"); return t2.Substring(0, t2.IndexOf('D')); }

        string ChipExpiry() { string t2 = Setting("ChipTrack2"); return t2.Substring(t2.IndexOf('D') + 1, 4); }

        /// <summary>
        /// An ISO format 0 PIN block of the settings' PIN and the given PAN, in hex.
        /// </summary>
        string PinBlock(string pan)
        {
            string pin = Setting("Pin");
            string pinField = ("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
            string digits = new string(pan.Where(char.IsDigit).ToArray()).PadLeft(13, '0');
            string panField = "0000" + digits.Substring(digits.Length - 13, 12);
            return string.Concat(Enumerable.Range(0, 16).Select(i => (Convert.ToInt32(pinField[i].ToString(), 16) ^ Convert.ToInt32(panField[i].ToString(), 16)).ToString("X")));
        }

        /// <summary>
        /// A cryptogram made from the data and the key serial number: 8 bytes in hex.
        /// </summary>
        string Cryptogram(string data)
        {
            byte[] c = Xor(Latin1.GetBytes((data + atc).PadRight(8, '0')), Setting("Ksn"));
            byte[] ac = new byte[8];
            for (int i = 0; i < c.Length; i++)
                ac[i % 8] ^= c[i];
            return BitConverter.ToString(ac).Replace("-", "");
        }

        static byte[] Xor(byte[] data, string key)
        {
            byte[] k = Latin1.GetBytes(key.Length == 0 ? "0" : key);
            return data.Select((b, i) => (byte)(b ^ k[i % k.Length])).ToArray();
        }
    }
}
