using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace DeviceFramework.Data
{
    /// <summary>
    ///     Contains popular data convertors.
    /// </summary>
    public static class DataConverters
    {
        #region Public methods

        /// <summary>
        ///     Converts a compressed number to string.
        /// </summary>
        /// <param name="data">Compressed number to convert.</param>
        /// <returns>Returns a parsing result object containing either an error, with no data, or successful result, with the converted string.</returns>
        public static ParsingResults CompressedNumberToString(byte[] data)
        {
            if (data == null)
                return ParsingResults.Invalid("The provided data is null.");
            var padding = false;

            var outputSb = new StringBuilder();
            // Each byte holds two decimal digits, high nibble first. An F nibble marks padding,
            // and only FF bytes may follow it. For example, 12 3F FF gives "123".
            foreach (var db in data)
            {
                var hb = (byte) (db >> 4);
                var lb = (byte) (db & 0xF);

                // Check the validity of the data
                if ((hb > 9 && hb != 0xF) || (lb > 9 && lb != 0xF) || (hb == 0xF && lb != 0xF) ||
                    (padding && !(hb == 0xF && lb == 0xF)))
                    return
                        ParsingResults.Failed(
                            string.Concat("Unable to parse a compressed number, the data contains an invalid character: ",
                                data.ToHex(' ')));

                // Handle padding
                if (hb == 0xF)
                {
                    padding = true;
                }
                else
                {
                    outputSb.Append(hb);

                    if (lb == 0xF)
                        padding = true;
                    else
                        outputSb.Append(lb);
                }
            }

            // Empty input gives an empty string.
            return ParsingResults.Complete(outputSb.ToString());
        }

        /// <summary>
        ///     Converts a string to a compressed number.
        /// </summary>
        /// <param name="value">String to convert.</param>
        /// <returns>Returns a parsing result object containing either an error, with no data, or successful result, with the converted array.</returns>
        public static ParsingResults StringToCompressedNumber(string value)
        {
            // Left-aligned, with trailing F padding. For example, "123" gives 12 3F.
            return CompressNumber(value, Align.Left, 0xF);
        }

        /// <summary>
        ///     Converts a string to a packed BCD.
        /// </summary>
        /// <param name="value">String to convert.</param>
        /// <returns>Returns a parsing result object containing either an error, with no data, or successful result, with the converted array.</returns>
        public static ParsingResults StringToPackedBcd(string value)
        {
            // Right-aligned, with a leading zero nibble. For example, "123" gives 01 23.
            return CompressNumber(value, Align.Right, 0);
        }

        /// <summary>
        ///     Converts a string to compressed number or packed BCD.
        /// </summary>
        /// <param name="value">String to convert.</param>
        /// <param name="align">Defines the alignment of the data.</param>
        /// <param name="paddingNibble">Padding nibble - number.</param>
        /// <returns>Returns a parsing result object containing either an error, with no data, or successful result, with the converted array.</returns>
        public static ParsingResults CompressNumber(string value, Align align, byte paddingNibble)
        {
            if (value == null)
                return ParsingResults.Invalid("The provided value string is null.");
            if (value == string.Empty)
                return ParsingResults.Invalid("The provided value string is empty.");

            // Remove unnecessary 0 (zeros)
            var idx = 0;
            while (idx < value.Length - 1 && value[idx] == '0') idx++;
            value = value.Substring(idx);

            // Add a padding nibble for an odd number of digits
            byte[] buffer;
            var pad = false;
            // An odd digit count needs one more byte and one padding nibble. Right alignment puts
            // it in the high nibble of the first byte. Left alignment puts it in the low nibble of
            // the last byte.
            if (value.Length % 2 == 0)
            {
                buffer = new byte[value.Length/2];
            }
            else
            {
                buffer = new byte[value.Length/2 + 1];
                // With right alignment, the first digit starts in the low nibble, after the
                // padding.
                pad = align == Align.Right;

                if (align == Align.Right)
                    buffer[0] = (byte) ((buffer[0] & 0x0F) | (paddingNibble << 4));
                else
                    buffer[buffer.Length - 1] = (byte) ((buffer[buffer.Length - 1] & 0xF0) | paddingNibble);
            }

            var bufferIdx = 0;
            foreach (var ch in value)
            {
                byte number;
                // Each character is parsed on its own as a decimal digit. Anything else makes the
                // whole value invalid.
                if (!byte.TryParse(ch.ToString(), out number))
                    return ParsingResults.Invalid(string.Format("Invalid character in the string '{0}'.", value));

                // pad means the high nibble of the current byte is already filled, so the digit
                // goes into the low nibble and the code moves to the next byte.
                if (pad)
                {
                    buffer[bufferIdx] = (byte) ((buffer[bufferIdx] & 0xF0) | number);
                    pad = false;
                    bufferIdx++;
                }
                else
                {
                    buffer[bufferIdx] = (byte) ((buffer[bufferIdx] & 0x0F) | (number << 4));
                    pad = true;
                }
            }

            return ParsingResults.Complete(buffer);
        }

        /// <summary>
        ///     Converts packet BCD to string.
        /// </summary>
        /// <param name="data">Packet BCD to convert.</param>
        /// <returns>Returns a parsing result object containing either an error, with no data, or successful result, with the converted string.</returns>
        public static ParsingResults PbcdToString(byte[] data)
        {
            if (data == null)
                return ParsingResults.Invalid("Unable to build a packed BCD, the provided data is null.");
            var noStart = false;

            var outputSb = new StringBuilder();
            for (var i = 0; i < data.Length; i++)
            {
                var db = data[i];
                var hb = (byte) (db >> 4);
                var lb = (byte) (db & 0xF);

                // Check the validity of the data
                if (hb > 9 || lb > 9)
                    return
                        ParsingResults.Invalid("Unable to parse a packed BCD, the data contains an invalid character: " +
                                               data.ToHex(' '));

                // Don't output leading 0's
                if (!noStart && hb == 0 && lb == 0 && i != data.Length - 1)
                    continue;

                // Handle the high nibble, ignoring the leading 0's
                if (noStart || hb != 0) outputSb.Append(hb);

                // Handle the low nibble
                outputSb.Append(lb);

                noStart = true;
            }

            return ParsingResults.Complete(outputSb.ToString());
        }

        /// <summary>
        ///     Tries to convert an object to Int.
        /// </summary>
        /// <param name="obj">Object to convert.</param>
        /// <param name="result">Parsed value if successful.</param>
        /// <returns>Returns true if the object was converted, otherwise returns false.</returns>
        public static bool TryObjectToInt(object obj, out int result)
        {
            if ((obj is Int32) || (obj is Decimal) || (obj is Byte))
            {
                try
                {
                    // Convert.ChangeType rounds a decimal and throws when the value is outside the
                    // int range. Such a value gives false instead of an exception.
                    result = (int) Convert.ChangeType(obj, typeof (Int32));
                    return true;
                }
                catch
                {
                    result = 0;
                    return false;
                }
            }
            var s = obj as string;
            if (s != null)
                return Int32.TryParse(s, out result);

            result = 0;
            return false;
        }

        /// <summary>
        ///     Tries to convert an object to Decimal.
        /// </summary>
        /// <param name="obj">Object to convert.</param>
        /// <param name="result">Parsed value if successful.</param>
        /// <returns>Returns true if the object was converted, otherwise returns false.</returns>
        public static bool TryObjectToDecimal(object obj, out decimal result)
        {
            if ((obj is Int32) || (obj is Decimal) || (obj is Byte))
            {
                // Any int, decimal or byte fits in a decimal, so this conversion does not fail.
                result = (decimal) Convert.ChangeType(obj, typeof (Decimal));
                return true;
            }

            var s = obj as string;
            if (s != null)
                return decimal.TryParse(s, out result);

            result = 0;
            return false;
        }

        /// <summary>
        ///     Tries to convert an object to string.
        /// </summary>
        /// <param name="obj">Object to convert.</param>
        /// <param name="resultStr">Parsed string if successful.</param>
        /// <returns>Returns true if the object was converted, otherwise returns false.</returns>
        public static bool TryObjectToString(object obj, out string resultStr)
        {
            if (obj == null)
            {
                // Null counts as a success and is written as the literal text "null".
                resultStr = "null";
                return true;
            }

            var s = obj as string;
            if (s != null)
            {
                resultStr = s;
                return true;
            }
            if ((obj is Int32) || (obj is Decimal) || (obj is Byte))
            {
                resultStr = obj.ToString();
                return true;
            }

            var bytes = obj as byte[];
            if (bytes != null)
            {
                resultStr = bytes.ToHex();
                return true;
            }

            resultStr = null;
            return false;
        }

        /// <summary>
        ///     Converts an object to string.
        /// </summary>
        /// <param name="obj">Object to convert.</param>
        /// <param name="format">Formatting of the object's value.</param>
        /// <returns>Returns string value of the provided object.</returns>
        public static string ObjectToString(this object obj, string format = null)
        {
            if (obj == null)
                return "null";

            var bytes = obj as byte[];
            if (bytes != null)
                return bytes.ToHex(' ');

            if (format == null)
                return obj.ToString();

            if (obj is int)
                return ((int) obj).ToString(format);
            if (obj is Decimal)
                return ((Decimal) obj).ToString(format);

            return obj.ToString();
        }

        /// <summary>
        ///     Converts an object to HEX string. Bytes are converted to HEX string, Int to the current culture aware string, any other object type is converted to its default string.
        /// </summary>
        /// <param name="obj">Object to convert.</param>
        /// <returns>Returns string value of the provided object.</returns>
        public static ParsingResults ObjectToHexString(this object obj)
        {
            if (obj == null)
                return ParsingResults.Invalid("Object to HEX string, the parameter is null.");

            var bytes = obj as byte[];
            if (bytes != null)
                return ParsingResults.Complete(bytes.ToHex());
            if (obj is int)
                return ParsingResults.Complete(((int) obj).ToString("X2"));
            if (obj is Decimal)
            {
                var res = DecimalToBytes((Decimal) obj);
                return res.IsError ? res.PrependMessage("Object to HEX string.") : ParsingResults.Complete(((byte[]) res.Data).ToHex());
            }

            return ParsingResults.Complete(obj.ToString());
        }

        /// <summary>
        ///     Converts a decimal to a HEX string.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <returns>Returns the converted string.</returns>
        public static ParsingResults DecimalToHexString(Decimal value)
        {
            var byteValue = DecimalToBytes(value);
            if (byteValue.IsError)
                return byteValue.PrependMessage("Converting Decimal to Hex string.");

            // Gives the same result as ObjectToHexString for a decimal: big-endian bytes with no
            // separator. For example, 300 → "012C".
            return ParsingResults.Complete(((byte[]) byteValue.Data).Aggregate("", (current, next) => current + next.ToString("X2")));
        }

        /// <summary>
        ///     Converts a decimal to a bytes.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="isBigEndian">Defines whether the bytes should be order from high to low.</param>
        /// <returns>Returns the converted bytes.</returns>
        public static ParsingResults DecimalToBytes(Decimal value, bool isBigEndian = true)
        {
            if (value < 0)
                return ParsingResults.Failed("Negative numbers is not supported.");

            try
            {
                // Any fraction is dropped, so 255.9 gives one byte, FF.
                value = Decimal.Truncate(value);
                var bytes = new byte[] {};
                // The bytes are gathered least significant first, and at least one byte is always
                // made. For example, 0 → 00 and 300 → 2C 01, which is reversed to 01 2C for
                // big-endian.
                do
                {
                    bytes = bytes.Concat(new[] {Convert.ToByte(value%256)}).ToArray();
                    var nextValue = Decimal.Truncate(value/256);
                    value = nextValue;
                } while (value != 0);

                return ParsingResults.Complete(isBigEndian ? bytes.Reverse().ToArray() : bytes.ToArray());
            }
            catch (Exception ex)
            {
                return ParsingResults.Failed(string.Format("Error: {0}", ex.Message));
            }
        }

        /// <summary>
        ///     Converts a integer to a byte array.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="isBigEndian">Defines whether the bytes should be order from high to low.</param>
        /// <returns>Returns the converted byte array.</returns>
        public static ParsingResults IntToBytes(int value, bool isBigEndian = true)
        {
            if (value < 0)
                return ParsingResults.Failed("Negative numbers is not supported.");

            try
            {
                var bytes = BitConverter.GetBytes(value);
                var idx = bytes.Length - 1;
                while (idx > 0 && bytes[idx] == 0) idx--;
                // The high zero bytes are trimmed but at least one byte is kept. For example, 0 →
                // 00 and 300 → 01 2C (big-endian). Unlike DecimalToBytes, the reversal assumes
                // BitConverter returns little-endian bytes.
                Array.Resize(ref bytes, idx + 1);

                if (isBigEndian) bytes = bytes.Reverse().ToArray();
                return ParsingResults.Complete(bytes);
            }
            catch (Exception ex)
            {
                return ParsingResults.Failed(string.Format("Error: {0}", ex.Message));
            }
        }

        /// <summary>
        ///     Converts a string to nullable decimal.
        /// </summary>
        /// <param name="value">String value to convert.</param>
        /// <param name="decimalPoints">Defines the number of decimal points to round to.</param>
        /// <param name="paramName">Name of the parameter to convert. It helps to describe the exception in case string cannot be converted.</param>
        /// <param name="isRequired">Defines whether the value has to be a valid string value.</param>
        /// <returns>Converted value or null, in case the the string does not contain a value.</returns>
        /// <exception cref="ArgumentException">Thrown when the string value cannot be converted to decimal.</exception>
        public static decimal? StringToDecimal(string value, int decimalPoints, string paramName = "", bool isRequired = true)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (isRequired)
                    throw new ArgumentException(
                        string.Format("The value of the parameter {0}is null or white space, unable to convert it to decimal.",
                            string.IsNullOrEmpty(paramName) ? paramName : paramName + ' '), "value");
                return null;
            }

            decimal dbl;
            if (!decimal.TryParse(value, out dbl))
                throw new ArgumentException(
                    string.Format("Unable to convert the parameter {0}with the value '{1}' to decimal.",
                        string.IsNullOrEmpty(paramName) ? paramName : paramName + ' ', value), "value");

            // Uses the current culture. Math.Round uses banker's rounding by default, so 2.345
            // with 2 decimal points gives 2.34.
            return Math.Round(dbl, decimalPoints);
        }

        /// <summary>
        ///     Creates a new instance of the object and clones the value of the provided object.
        /// </summary>
        /// <param name="value">Object to clone.</param>
        /// <returns>A clone of the provided object. The provided object value types (int, Decimal, byte), returns the same instance of the object, as value types are immutable and Strings are clone using internal string clone method.</returns>
        /// <exception cref="ArgumentException">Thrown when the provided object cannot be cloned.</exception>
        public static object CloneValue(this object value)
        {
            if (value == null)
                return null;

            // Skip clone: value types are immutable and strings are managed too
            if ((value is int) || (value is Decimal) || (value is byte))
                return value;

            var str = value as string;
            if (str != null) return str.Clone();

            var cloneable = value as ICloneable;
            if (cloneable != null) return cloneable.Clone();

            throw new ArgumentException(
                    string.Format("DataConverters.CloneValue: The value type '{0}' does not have cloning implemented for it. Implement ICloneable to add the support.", value.GetType().Name), "value");
        }

        /// <summary>
        /// Returns response data combined in a single byte array. All responses must be <see cref="MessageTemplate"/> objects.
        /// Returns null, if response does not exist or if the response is not <see cref="MessageTemplate"/>.
        /// </summary>
        /// <param name="command">Command containing the response.</param>
        /// <param name="nodeId">Message template node ID.</param>
        /// <returns>Content of <see cref="MessageTemplate"/> as requested using the passed node ID.</returns>
        public static byte[] JoinResponseData(ICommand command, string nodeId)
        {
            // Returns null unless the last response is a MessageTemplate. Earlier responses that
            // are not templates, or that lack the node, are skipped. Returns null when no template
            // has the node.
            if (command == null || command.ResponseData == null || command.ResponseData.Count == 0 ||
                !(command.ResponseData.Last().Response is MessageTemplate))
                return null;

            List<byte> outputBytes = null;
            foreach (var responseDataItem in command.ResponseData)
            {
                var mt = responseDataItem.Response as MessageTemplate;
                if (mt == null)
                    continue;

                var messageBytes = mt.RootNode.GetVariableNodeValueRef<byte[]>(nodeId);
                if (messageBytes == null)
                    continue;

                if (outputBytes == null)
                    outputBytes = new List<byte>();
                outputBytes.AddRange(messageBytes);
            }

            return outputBytes?.ToArray();
        }
        #endregion

        #region Escape byte values

        /// <summary>
        ///     The beginning of the escaped symbol value.
        /// </summary>
        public static char EscapedSymbolBegin = '<';

        /// <summary>
        ///     The ending of the escaped symbol value.
        /// </summary>
        public static char EscapedSymbolEnd = '>';

        /// <summary>
        ///     All letter names for ASCII characters up to 32.
        /// </summary>
        private static readonly string[] CharNames =
        {
            "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "0C", "CR", "SO", "SI", "DLE", "DC1", "DC2", "DC3",
            "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SB", "ESC", "FS", "GS", "RS", "US"
        };

        /// <summary>
        ///     Converts a string with embeded escaped characters into a byte array. Escaped characters are expected to be between
        ///     <see cref="EscapedSymbolBegin" /> and <see cref="EscapedSymbolEnd" /> characters, either as a character name or as a HEX value, e.g. '&lt;CR&gt;'.
        ///     If parsing of an embeded value failed, the beginning character is kept as is and parsing continues with the next character,
        ///     therefore '&lt;&lt;CR&gt;' will be parsed as '&lt;' + 'CR'. The following escaped characters
        ///     are supported: NUL, SOH, STX, ETX, EOT, ENQ, ACK, BEL, BS, HT, LF, VT, 0C, CR, SO, SI, DLE, DC1, DC2, DC3, DC4, NAK, SYN, ETB, CAN, EM, SB, ESC,
        ///     FS, GS, RS, US and DEL.
        /// </summary>
        /// <param name="str">String to parse.</param>
        /// <returns>Returns an array of bytes, or null if an escaped value is not closed.</returns>
        public static byte[] EscapedStringToByteArray(this string str)
        {
            var bytes = new List<byte>();
            for (var i = 0; i < str.Length; i++)
            {
                var cc = str[i];

                // Skip non-escaped characters
                if (cc != EscapedSymbolBegin)
                {
                    // Convert.ToByte throws for a character above 255. Characters from 128 to 255
                    // pass as their code value.
                    bytes.Add(Convert.ToByte(cc));
                    continue;
                }

                // Find the end of the tag
                var end = str.IndexOf(EscapedSymbolEnd, i);

                // If the tag is not closed, the string cannot be parsed
                if (end == -1)
                    return null;

                // Now attempt to parse the HEX character
                var value = str.Substring(i + 1, end - i - 1);
                byte outputByte;

                // Look for an alphabetic representation of the character
                var byteIdx = Array.IndexOf(CharNames, value);
                // Names are matched with exact case. The name position is the byte value; for
                // example, "CR" is 13. A name is tried before HEX, so "0C" gives 12 either way.
                if (byteIdx != -1)
                    bytes.Add((byte) byteIdx);
                else if (value == "DEL")
                    bytes.Add((byte) 127);
                else if (byte.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out outputByte))
                    bytes.Add(outputByte);
                else
                {
                    // Override the invalid value
                    bytes.Add(Convert.ToByte(cc));
                    // Only the opening character is emitted. The scan goes on after it, so the
                    // text inside is output as plain characters.
                    continue;
                }

                // Fast-forward the string index
                i = end;
            }

            return bytes.ToArray();
        }

        /// <summary>
        ///     Converts a binary array anto a string with escaped characters, where values of bytes below 32, 127 and above are converted to escaped values.
        ///     To escape, the value is passed between <see cref="EscapedSymbolBegin" /> and <see cref="EscapedSymbolEnd" /> characters, the following names
        ///     are used: NUL, SOH, STX, ETX, EOT, ENQ, ACK, BEL, BS, HT, LF, VT, 0C, CR, SO, SI, DLE, DC1, DC2, DC3, DC4, NAK, SYN, ETB, CAN, EM, SB, ESC,
        ///     FS, GS, RS, US and DEL; values above 127 are written as HEX.
        /// </summary>
        /// <param name="data">Array to paser.</param>
        /// <returns>Returns the escaped string.</returns>
        public static string ToEscapedString(this byte[] data)
        {
            var str = new StringBuilder();
            foreach (var sc in data)
            {
                // Output embeded characters for characters below 32
                if (sc < 32)
                    str.AppendFormat(EscapedSymbolBegin + CharNames[sc] + EscapedSymbolEnd);
                else if (sc == 127)
                    str.Append(EscapedSymbolBegin + "DEL" + EscapedSymbolEnd);
                else if (sc > 127 || sc == EscapedSymbolBegin)
                    str.AppendFormat(EscapedSymbolBegin + "{0:X2}" + EscapedSymbolEnd, sc);
                else
                    str.Append(Convert.ToChar(sc));
            }

            return str.ToString();
        }
        #endregion

        #region EMV extensions

        /// <summary>
        ///     Converts the string representing the card entry mode tag to the card entry mode enum. If unable to convert, the Unknown value is returned.
        /// </summary>
        /// <param name="cardEntryModeCode">The string version of card entry mode tag.</param>
        /// <returns>Card entry mode tag converted to the enum.</returns>
        public static CardEntryMode ToCardEntryMode(this string cardEntryModeCode)
        {
            switch (cardEntryModeCode)
            {
                case "05":
                    return CardEntryMode.ContactEmv;
                case "07":
                    return CardEntryMode.ContactlessEmv;
                case "91":
                    return CardEntryMode.ContactlessMsd;
                case "01":
                    return CardEntryMode.Keyed;
                case "02":
                    return CardEntryMode.Msr;
                default:
                    return CardEntryMode.Unknown;
            }
        }

        /// <summary>
        ///     Converts the card entry mode enum to the card entry mode tag.
        /// </summary>
        /// <param name="cardEntryMode">Card entry mode.</param>
        /// <returns>The card entry mode code.</returns>
        /// <exception cref="ArgumentOutOfRangeException"> if the passed card entry mode is unknown.</exception>
        public static string ToCardEntryModeCode(this CardEntryMode cardEntryMode)
        {
            switch (cardEntryMode)
            {
                case CardEntryMode.ContactEmv:
                    return "05";
                case CardEntryMode.ContactlessEmv:
                    return "07";
                case CardEntryMode.ContactlessMsd:
                    return "91";
                case CardEntryMode.Keyed:
                    return "01";
                case CardEntryMode.Msr:
                    return "02";
                default:
                    throw new ArgumentOutOfRangeException("cardEntryMode", "Unknown card entry mode value");
            }
        }
        #endregion

        #region Image handling

        /// <summary>
        ///     Converts the current bitmap to BMP image in a byte array.
        /// </summary>
        /// <param name="image">Image to convert.</param>
        /// <returns>Bytes of the image saved in the BMP format.</returns>
        public static byte[] ToBmpBytes(this Image image)
        {
            using (var ms = new MemoryStream())
            {
                // Convert the bitmap to bytes
                image.Save(ms, ImageFormat.Bmp);

                // Return the byte array
                return ms.ToArray();
            }
        }

        /// <summary>
        ///     Converts a byte array composing an image to an image object.
        /// </summary>
        /// <param name="imageBytes">Bytes of the image to load.</param>
        /// <returns>Returns the loaded image.</returns>
        public static Image ToImage(this byte[] imageBytes)
        {
            // GDI+ needs the stream for as long as the Image is alive, so the stream is left
            // open here and is collected together with the image.
            var ms = new MemoryStream(imageBytes);
            // Convert the byte array to memory stream and load the image
            return Image.FromStream(ms);
        }

        #region Image to binary bitmap conversion

        /// <summary>
        ///     Fast approach to convert the provided image to binary bitmap.
        /// </summary>
        /// <param name="sourceBitmap">Image to convert to binary bitmap. The best results are with optimal screen contrast -  values above 127 are considered white, below black.</param>
        /// <returns>Converted image is 1bpp-indexed bitmap.</returns>
        public static Bitmap ToBinaryBitmap(this Bitmap sourceBitmap)
        {
            var width = sourceBitmap.Width;
            var height = sourceBitmap.Height;

            var bmp = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
            BitmapData bitmapData = null;

            try
            {
                bitmapData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
                var dataptr = bitmapData.Scan0;
                var bufferIndex = 0;
                const byte lineBits = 8;
                var stride = bitmapData.Stride;

                for (var y = 0; y < height; y++)
                {
                    // Buffer data
                    byte buffer = 0;
                    // Pixels are packed most significant bit first, eight per byte, and a set bit
                    // means white. This relies on the default 1bpp palette having black at index
                    // 0.
                    byte bitIndex = 0x80;
                    for (var x = 0; x < width; x++)
                    {
                        // Convert color to binary
                        var pixel = sourceBitmap.GetPixel(x, y);
                        // Uses the standard luma weights. For example, pure red gives 76, which is
                        // black, and white gives 255.
                        var clr = (byte) (pixel.R*0.299 + pixel.G * 0.587 + pixel.B * 0.114);
                        if (clr > 127) buffer |= bitIndex;
                        bitIndex >>= 1;

                        // Fill till byte boundary
                        if (bitIndex != 0) continue;

                        // Store
                        bufferIndex = (y*(stride))  + x/lineBits;
                        Marshal.WriteByte(dataptr, bufferIndex, buffer);
                        buffer = 0;
                        bitIndex = 0x80;
                    }

                    // Store if there is a tracking line left - partial byte boundary
                    if (bitIndex != 0x80)
                    {
                        // A row width that is not a multiple of 8 leaves a partial last byte, and
                        // its unused low bits stay zero. For example, width 10 writes bytes 0 and
                        // 1 of the row.
                        bufferIndex = (y*(stride)) + (width - 1)/lineBits;
                        Marshal.WriteByte(dataptr, bufferIndex, buffer);
                    }
                }
            }
            // Ensure that image is unlocked even if an exception is thrown
            finally
            {
                if (bitmapData != null)
                    bmp.UnlockBits(bitmapData);
            }

            return bmp;
        }
        #endregion
        #endregion
    }
}
