using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DeviceFramework.Data
{
    /// <summary>
    /// Byte, array and string helpers used across the framework.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Upper-case hex, two digits a byte, with the separator between bytes when given:
        /// {0x9F, 0x27}.ToHex(' ') is "9F 27". Null gives an empty string.
        /// </summary>
        public static string ToHex(this byte[] data, char? separator = null)
        {
            if (data == null) return string.Empty;
            var sb = new StringBuilder(data.Length * 3);
            for (var i = 0; i < data.Length; i++)
            {
                if (i != 0 && separator.HasValue) sb.Append(separator.Value);
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads hex text, ignoring spaces and dashes between the digits; false for null, an odd
        /// number of digits or a non-hex character.
        /// </summary>
        public static bool TryParseHex(this string hex, out byte[] result)
        {
            result = null;
            if (hex == null) return false;
            var digits = new string(hex.Where(c => c != ' ' && c != '-').ToArray());
            if (digits.Length % 2 != 0) return false;
            var bytes = new byte[digits.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                if (!byte.TryParse(digits.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                    return false;
            result = bytes;
            return true;
        }

        /// <summary>
        /// The text on one line: line breaks become spaces.
        /// </summary>
        public static string Linearize(this string text) => text?.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>
        /// The items from index on, or length items from index.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int? length = null)
        {
            var count = length ?? data.Length - index;
            var result = new T[count];
            Array.Copy(data, index, result, 0, count);
            return result;
        }

        /// <summary>
        /// True when the bytes at offset are the sequence.
        /// </summary>
        public static bool SequenceMatch(this byte[] data, int offset, byte[] sequence)
        {
            if (data == null || sequence == null || offset < 0 || offset + sequence.Length > data.Length) return false;
            for (var i = 0; i < sequence.Length; i++)
                if (data[offset + i] != sequence[i]) return false;
            return true;
        }
    }
}
