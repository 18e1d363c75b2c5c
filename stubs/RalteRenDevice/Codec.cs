// Stand-in for the RalteRen terminal: its codec, written apart from RalteRenApi's templates.
// A frame is STX, the message, ETX and the LRC (XOR of the bytes after STX up to and including
// ETX); a message is its id ("23." or "33.02.") and its fields, separated by FS (0x1C).
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalteRenDevice
{
    public static class Codec
    {
        public const byte Stx = 0x02, Etx = 0x03, Ack = 0x06, Nak = 0x15;
        public const char Fs = '\u001C';

        public static byte[] Frame(string message)
        {
            var body = Encoding.GetEncoding(28591).GetBytes(message);
            var frame = new List<byte> { Stx };
            frame.AddRange(body);
            frame.Add(Etx);
            frame.Add(Lrc(body.Concat(new[] { Etx })));
            return frame.ToArray();
        }

        public static byte Lrc(IEnumerable<byte> bytes)
        {
            byte lrc = 0;
            foreach (var b in bytes) lrc ^= b;
            return lrc;
        }

        /// <summary>
        /// Takes the first whole frame off the buffer. Returns false when no whole frame is there yet;
        /// message is null when the frame's LRC is wrong.
        /// </summary>
        public static bool TryUnframe(List<byte> buffer, out string message)
        {
            message = null;
            int stx = buffer.IndexOf(Stx);
            if (stx < 0) { buffer.Clear(); return false; }
            int etx = buffer.IndexOf(Etx, stx);
            if (etx < 0 || etx + 1 >= buffer.Count) return false;
            var body = buffer.Skip(stx + 1).Take(etx - stx - 1).ToArray();
            bool good = Lrc(body.Concat(new[] { Etx })) == buffer[etx + 1];
            buffer.RemoveRange(0, etx + 2);
            if (good) message = Encoding.GetEncoding(28591).GetString(body);
            return true;
        }

        /// <summary>Splits a message into its id ("33.02.") and its fields.</summary>
        public static string[] Split(string message, out string id)
        {
            int len = message.StartsWith("33.") && message.Length >= 6 ? 6 : 3;
            if (message.Length < len) len = message.Length;
            id = message.Substring(0, len);
            return message.Substring(len).Split(Fs);
        }

        public static string Join(string id, params string[] fields) => id + string.Join(Fs.ToString(), fields);

        /// <summary>An EMV tag as the terminal writes it: T&lt;tag&gt;:&lt;length&gt;:h&lt;hex&gt;.</summary>
        public static string Tag(string id, string hex) =>
            (id.Length == 4 && (id.StartsWith("10") || id.StartsWith("90") || id.StartsWith("FF")) ? "D" : "T") + id + ":" + (hex.Length / 2).ToString("X2") + ":h" + hex;

        /// <summary>Reads tags written as T&lt;tag&gt;:&lt;length&gt;:h&lt;hex&gt; or :a&lt;text&gt;, into hex values.</summary>
        public static void ReadTags(IEnumerable<string> fields, IDictionary<string, string> into)
        {
            foreach (var field in fields)
            {
                var parts = field.Split(new[] { ':' }, 3);
                if (parts.Length != 3 || parts[0].Length < 2 || parts[2].Length < 1) continue;
                string id = parts[0].Substring(1);
                string value = parts[2].Substring(1);
                into[id] = parts[2][0] == 'a'
                    ? string.Concat(Encoding.ASCII.GetBytes(value).Select(b => b.ToString("X2")))
                    : value;
            }
        }
    }
}
