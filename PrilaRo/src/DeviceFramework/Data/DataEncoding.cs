/*
 * Converts between byte arrays and typed values according to a DataEncodingType, reporting each
 * outcome through a ParsingResults value. GetDecodedValue turns bytes into a string, decimal or
 * byte array, and uses DecodeInteger for both integer byte orders. GetEncodedValue rejects null
 * and then calls a private helper for each encoding family; each helper branches on the runtime
 * type of the value. Packing numbers into bytes, packed BCD and compressed numbers are handed to
 * DataConverters, and failed results get a context message prepended at each level on the way back
 * up. The class keeps no state, so calls need no particular order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using PrilaRo.DeviceFramework.BinaryParser;

namespace PrilaRo.DeviceFramework.Data
{
    public static class DataEncoding
    {
        /// <summary>
        /// Only the Ascii case uses codeTableIndex. The type of the result data depends on the
        /// encoding: Ascii and Hex give a string, the integer encodings give a decimal, and Binary
        /// and Base64 give a byte array. The remaining cases return whatever DataConverters
        /// produces.
        /// </summary>
        public static ParsingResults GetDecodedValue(byte[] data, DataEncodingType dataEncoding, CodeTableIndex codeTableIndex = CodeTableIndex.Cti01Latin1WesternEuropean)
        {
            if (data == null)
            {
                return ParsingResults.Invalid("The provided data to decode is null.");
            }
            switch (dataEncoding)
            {
                case DataEncodingType.Ascii:
                    // Bytes are mapped through the ISO-8859 table chosen by codeTableIndex, or
                    // through ASCII when GetEncoding cannot load that table.
                    return ParsingResults.Complete(GetEncoding(codeTableIndex).GetString(data));
                case DataEncodingType.Hex:
                    // Each byte becomes two uppercase hex digits once the separators are removed,
                    // e.g. {0x0A, 0xFF} gives "0A-FF" and then "0AFF"; an empty array gives an
                    // empty string.
                    return ParsingResults.Complete(BitConverter.ToString(data).Replace("-", ""));
                case DataEncodingType.Integer:
                    {
                        // DecodeInteger reads the first byte as the least significant, so {0x01,
                        // 0x02} decodes to 0x0201 = 513.
                        var parseResults = DecodeInteger(data.ToArray());
                        return parseResults.IsComplete ? parseResults : parseResults.PrependMessage("Decoding Integer.");
                    }
                case DataEncodingType.IntegerBigEnd:
                    {
                        // Reversing here cancels the reversal inside DecodeInteger, so the first
                        // byte becomes the most significant: {0x01, 0x02} decodes to 0x0102 = 258.
                        var parseResults = DecodeInteger(data.Reverse().ToArray());
                        return parseResults.IsComplete ? parseResults : parseResults.PrependMessage("Decoding Big Endian Integer.");
                    }
                case DataEncodingType.CompressedNumber:
                    {
                        var results = DataConverters.CompressedNumberToString(data);
                        return results.IsComplete ? results : results.PrependMessage("Decoding Compressed Number.");
                    }
                case DataEncodingType.PackedBcd:
                    {
                        var results = DataConverters.PbcdToString(data);
                        return results.IsComplete ? results : results.PrependMessage("Decoding Packed BCD Number.");
                    }
                case DataEncodingType.Binary:
                    // The input array is placed in the result without conversion.
                    return ParsingResults.Complete(data);
                case DataEncodingType.Base64:
                    try
                    {
                        // The bytes are read as ASCII text holding Base64 characters, e.g. "AQID"
                        // decodes to {0x01, 0x02, 0x03}. Bad characters or a bad length raise
                        // FormatException, which becomes a Failed result.
                        return ParsingResults.Complete(Convert.FromBase64String(Encoding.ASCII.GetString(data)));
                    }
                    catch (FormatException e)
                    {
                        return ParsingResults.Failed(string.Format("Decoding Base64 failed. Error: {0}", e.Message));
                    }
                default:
                    return ParsingResults.Invalid(string.Format("The data encoding '{0}' is not implemented. Unable to extract the data from bytes.", dataEncoding));
            }
        }

        /// <summary>
        /// Reads data as an unsigned little-endian integer of 1 to 12 bytes and returns it as a
        /// decimal; empty or longer input fails.
        /// </summary>
        private static ParsingResults DecodeInteger(byte[] data)
        {
            if (data.Length == 0)
            {
                return ParsingResults.Failed("Unable to decode integer, the provided array length is zero.");
            }
            if (data.Length <= 4)
            {
                // Reversing puts the most significant byte first, and each step shifts the total
                // left by one byte and adds the next byte. For example, {0x10, 0x27} is reversed
                // to {0x27, 0x10}, which gives 0x27 and then 0x2710 = 10000. Four bytes fill a
                // uint exactly, so the shift cannot lose bits.
                var res = data.Reverse().Aggregate((uint)0, (current, next) => (current << 8) + next);
                // Both branches of the conditional are typed decimal, because uint converts
                // implicitly to decimal. Callers therefore get a decimal at every length, e.g.
                // four 0xFF bytes give 4294967295.
                return ParsingResults.Complete(res <= int.MaxValue ? (decimal)res : res);
            }
            // Twelve 0xFF bytes make 2^96 - 1, which equals decimal.MaxValue, so 12 is the largest
            // length this branch takes.
            if (data.Length <= 12) // max value for decimal is 28 digits, decimal can represent Integer 12 bytes, 96 bits.
            {
                decimal res;
                try
                {
                    // This uses the same most-significant-first accumulation as the uint branch,
                    // but in decimal arithmetic, multiplying by 256 instead of shifting.
                    res = data.Reverse().Aggregate(decimal.Zero, (current, next) => current * 256 + next);
                }
                catch (OverflowException)
                {
                    return ParsingResults.Failed("The provided data number does not fit to decimal");
                }
                return ParsingResults.Complete(res);
            }
            // Lengths above 12 end here, and the message lists the bytes as hex pairs separated by
            // spaces.
            return ParsingResults.Failed(
                $"Unable to decode an integer value, the data size is {data.Length} bytes, but the maximum for an integer is 16 bytes. Data: {BitConverter.ToString(data).Replace('-', ' ')}");
        }

        /// <summary>
        /// Produces a byte array for the chosen encoding; only the Ascii case uses codeTableIndex.
        /// A null value is rejected before dispatch, so the helpers below receive a non-null value
        /// from this path.
        /// </summary>
        public static ParsingResults GetEncodedValue(object value, DataEncodingType dataEncoding, CodeTableIndex codeTableIndex = CodeTableIndex.Cti01Latin1WesternEuropean)
        {
            if (value == null)
            {
                return ParsingResults.Invalid("The provided value to encode is null.");
            }

            switch (dataEncoding)
            {
                case DataEncodingType.Ascii:
                    return GetEncodedAscii(value, codeTableIndex);
                case DataEncodingType.Hex:
                    return GetEncodedHex(value);
                // Both integer byte orders share GetEncodedInteger and differ only in the flag
                // passed on to DataConverters.
                case DataEncodingType.IntegerBigEnd:
                    {
                        var parsingResults = GetEncodedInteger(value, true);
                        return parsingResults.IsComplete ? parsingResults : parsingResults.PrependMessage("Encoding Big-Endian Integer.");
                    }
                case DataEncodingType.Integer:
                    {
                        var parsingResults = GetEncodedInteger(value, false);
                        return parsingResults.IsComplete ? parsingResults : parsingResults.PrependMessage("Encoding Integer.");
                    }
                case DataEncodingType.CompressedNumber:
                    {
                        var parsingResults = GetEncodedCompressedNumber(value);
                        return parsingResults.IsComplete ? parsingResults : parsingResults.PrependMessage("Encoding Compressed Number.");
                    }
                case DataEncodingType.PackedBcd:
                    {
                        var parsingResults = GetEncodedPackedBcd(value);
                        return parsingResults.IsComplete ? parsingResults : parsingResults.PrependMessage("Encoding Packed BCD.");
                    }
                case DataEncodingType.Binary:
                    {
                        var parsingResults = GetEncodedBinary(value);
                        return parsingResults.IsComplete ? parsingResults : parsingResults.PrependMessage("Encoding Binary.");
                    }
                case DataEncodingType.Base64:
                    {
                        var parsingResults = GetEncodedBase64(value);
                        return parsingResults.IsComplete ? parsingResults : parsingResults.PrependMessage("Encoding Base64.");
                    }
                default:
                    return ParsingResults.Invalid(string.Format("The data encoding '{0}' is not implemented. Unable to extract the data from bytes.", dataEncoding));
            }
        }

        /// <summary>
        /// Accepts only string, int and decimal. Numbers use ToString() with the current culture,
        /// so a decimal 1.5 can become "1,5" under some cultures before its characters are encoded.
        /// Any other type, or an exception during encoding, gives a Failed result.
        /// </summary>
        private static ParsingResults GetEncodedAscii(object value, CodeTableIndex codeTableIndex)
        {
            try
            {
                if (value is string)
                {
                    return ParsingResults.Complete(GetEncoding(codeTableIndex).GetBytes((string)value));
                }
                if (value is int || value is decimal)
                {
                    return ParsingResults.Complete(GetEncoding(codeTableIndex).GetBytes(value.ToString()));
                }
                return ParsingResults.Failed(string.Format("ASCII encoding, can't convert the value of the type '{0}' to byte[], the type is not supported.", value?.GetType().Name ?? "null"));
            }
            catch (Exception e)
            {
                return ParsingResults.Failed(string.Format("ASCII encoding, conversion to byte[] failed. Error: {0}", e.Message));
            }
        }
        /// <summary>
        /// The result is the ASCII bytes of hex text, not raw number bytes. For example, the int
        /// 255 becomes "FF", which is the bytes 0x46 0x46.
        /// </summary>
        private static ParsingResults GetEncodedHex(object value)
        {
            try
            {
                byte[] converted;
                if (value is int)
                {
                    // The "X2" format pads to at least two uppercase digits: 5 gives "05" and 4096
                    // gives "1000". A negative int prints as its two's complement, so -1 gives
                    // "FFFFFFFF".
                    converted = Encoding.ASCII.GetBytes(((int)value).ToString("X2", CultureInfo.InvariantCulture));
                }
                else if (value is decimal)
                {
                    ParsingResults results = DataConverters.DecimalToHexString((decimal)value);
                    if (results.IsError)
                    {
                        return results.PrependMessage("Encoding HEX from Decimal.");
                    }
                    converted = Encoding.ASCII.GetBytes((string)results.Data);
                }
                else if (value is string)
                {
                    // The string is copied as ASCII bytes without checking that it holds hex
                    // digits. Characters outside ASCII become '?'.
                    converted = Encoding.ASCII.GetBytes((string)value);
                }
                else if (value is byte[])
                {
                    // {0x0A, 0xFF} gives "0AFF", which becomes the bytes 0x30 0x41 0x46 0x46.
                    converted = Encoding.ASCII.GetBytes(BitConverter.ToString((byte[])value).Replace("-", ""));
                }
                else
                {
                    return ParsingResults.Failed(string.Format("HEX encoding, can't convert the value of the type '{0}' to byte[], the type is not supported.", value?.GetType().Name ?? "null"));
                }
                return ParsingResults.Complete(converted);
            }
            catch (Exception e)
            {
                return ParsingResults.Failed(string.Format("HEX encoding, conversion to byte[] failed. Error: {0}", e.Message));
            }
        }

        /// <summary>
        /// int and decimal go to DataConverters with the same false flag that the little-endian
        /// Integer encoding uses, after negative values are refused. Strings become ASCII bytes,
        /// byte arrays pass through unchanged, and any other type gives Invalid.
        /// </summary>
        private static ParsingResults GetEncodedBinary(object value)
        {
            if (value is int)
            {
                if ((int)value < 0)
                {
                    return ParsingResults.Failed("from int, negative numbers is not supported.");
                }
                var res = DataConverters.IntToBytes((int)value, false);
                return res.IsComplete ? res : res.PrependMessage("from int.");
            }

            if (value is decimal)
            {
                if ((decimal)value < 0)
                {
                    return ParsingResults.Failed("from decimal, negative numbers is not supported.");
                }
                var res = DataConverters.DecimalToBytes((decimal)value, false);
                return res.IsComplete ? res : res.PrependMessage("from decimal.");
            }

            var valueString = value as string;
            if (valueString != null)
            {
                return ParsingResults.Complete(Encoding.ASCII.GetBytes(valueString));
            }

            if (value is byte[])
            {
                return ParsingResults.Complete(value);
            }

            return ParsingResults.Invalid(string.Format("the value type '{0}' is not supported.", value?.GetType().Name ?? "null"));
        }

        private static ParsingResults GetEncodedPackedBcd(object value)
        {
            var valueString = value as string;
            if (valueString != null)
            {
                decimal decimalValue;
                // Parsing uses the current culture and serves only to check that the text is a
                // number and not negative.
                if (!decimal.TryParse(valueString, out decimalValue))
                {
                    return ParsingResults.Failed(string.Format("from string, the value '{0}' cannot be parsed to decimal.", valueString));
                }
                if (decimalValue < 0)
                {
                    return ParsingResults.Failed("from string, negative numbers is not supported.");
                }
                // The original string, not the parsed decimal, is handed on, so any formatting
                // that TryParse accepted reaches StringToPackedBcd as written.
                var res = DataConverters.StringToPackedBcd(valueString);
                return res.IsComplete ? res : res.PrependMessage("from string.");
            }

            if (value is int)
            {
                if ((int)value < 0)
                {
                    return ParsingResults.Failed("from int, negative numbers is not supported.");
                }
                var res = DataConverters.StringToPackedBcd(value.ToString());
                return res.IsComplete ? res : res.PrependMessage("from int.");
            }

            if (value is decimal)
            {
                if ((decimal)value < 0)
                {
                    return ParsingResults.Failed("from decimal, negative numbers is not supported.");
                }
                // Math.Truncate drops the fraction and the invariant culture fixes the text, e.g.
                // 12.9m becomes "12".
                var res = DataConverters.StringToPackedBcd(Math.Truncate((decimal)value).ToString(CultureInfo.InvariantCulture));
                return res.IsComplete ? res : res.PrependMessage("from decimal.");
            }

            return ParsingResults.Invalid(string.Format("the value type '{0}' is not supported.", value?.GetType().Name ?? "null"));
        }

        /// <summary>
        /// Applies the same checks and conversions as GetEncodedPackedBcd, but hands the digits to
        /// StringToCompressedNumber.
        /// </summary>
        private static ParsingResults GetEncodedCompressedNumber(object value)
        {
            var valueString = value as string;
            if (valueString != null)
            {
                decimal decimalValue;
                // As in the packed BCD case, the parse validates the text but the unparsed string
                // is passed on.
                if (!decimal.TryParse(valueString, out decimalValue))
                {
                    return ParsingResults.Failed(string.Format("from string, parsing string '{0}' to a decimal failed.", valueString));
                }
                if (decimalValue < 0)
                {
                    return ParsingResults.Failed("from string, negative numbers is not supported.");
                }
                var res = DataConverters.StringToCompressedNumber(valueString);
                return res.IsComplete ? res : res.PrependMessage("from string.");
            }

            if (value is int)
            {
                if ((int)value < 0)
                {
                    return ParsingResults.Failed("from int, negative numbers is not supported.");
                }
                var res = DataConverters.StringToCompressedNumber(value.ToString());
                return res.IsComplete ? res : res.PrependMessage("from int.");
            }

            if (value is decimal)
            {
                if ((decimal)value < 0)
                {
                    return ParsingResults.Failed("from decimal, negative numbers is not supported.");
                }
                var res = DataConverters.StringToCompressedNumber(Math.Truncate((decimal)value).ToString(CultureInfo.InvariantCulture));
                return res.IsComplete ? res : res.PrependMessage("from decimal.");
            }

            return ParsingResults.Invalid(string.Format("the value type '{0}' is not supported.", value?.GetType().Name ?? "null"));
        }

        /// <summary>
        /// int and decimal values go straight to DataConverters with no sign check here, so how
        /// negatives are handled is up to those converters.
        /// </summary>
        private static ParsingResults GetEncodedInteger(object value, bool isBigEndian)
        {
            if (value is int)
            {
                var res = DataConverters.IntToBytes((int)value, isBigEndian);
                return res.IsComplete ? res : res.PrependMessage("Encoding Integer from int.");
            }

            if (value is decimal)
            {
                var res = DataConverters.DecimalToBytes((decimal)value, isBigEndian);
                return res.IsComplete ? res : res.PrependMessage("Encoding Integer from decimal.");
            }

            var valueString = value as string;
            if (valueString != null)
            {
                decimal decimalValue;
                // Zero passes this check; only text that does not parse or parses to a negative
                // value fails, e.g. "0" is accepted and "-1" is refused.
                if (!decimal.TryParse(valueString, out decimalValue) || decimalValue < 0)
                {
                    return ParsingResults.Failed($"The string value '{value}' cannot be parsed to a positive decimal.");
                }
                var res = DataConverters.DecimalToBytes(decimalValue, isBigEndian);
                // On success, a fresh Complete result is built from the converted bytes.
                return res.IsError ? res.PrependMessage("Encoding Integer from string.") : ParsingResults.Complete(res.Data);
            }

            return ParsingResults.Invalid(value != null ? $"The type '{value.GetType().Name}' is not supported." : "The provided value is null.");
        }

        /// <summary>
        /// Returns Base64 text as ASCII bytes. int and decimal are first turned into bytes with the
        /// true flag, which is the byte order used for IntegerBigEnd, unlike Binary, which passes
        /// false.
        /// </summary>
        private static ParsingResults GetEncodedBase64(object valueObj)
        {
            try
            {
                var gotBytes = valueObj as byte[];
                if (gotBytes != null)
                {
                    // {0x01, 0x02, 0x03} encodes to "AQID".
                    return ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String(gotBytes)));
                }
                var gotString = valueObj as string;
                if (gotString != null)
                {
                    // The string is first turned into ASCII bytes, so "Hi" gives 0x48 0x69 and
                    // then "SGk=".
                    return ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(gotString))));
                }
                if (valueObj is int)
                {
                    var byteResults = DataConverters.IntToBytes((int)valueObj, true);
                    return byteResults.IsComplete
                        ? ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String((byte[])byteResults.Data)))
                        : byteResults.PrependMessage("Encoding integer to bytes failed.");
                }

                if (valueObj is decimal)
                {
                    var byteResults = DataConverters.DecimalToBytes((decimal)valueObj, true);
                    return byteResults.IsComplete
                        ? ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String((byte[])byteResults.Data)))
                        : byteResults.PrependMessage("Encoding decimal to bytes failed.");
                }
                return ParsingResults.Failed(string.Format("Base64 encoding, can't convert the value of the type '{0}' to byte[], the type is not supported.", valueObj?.GetType().Name ?? "null"));
            }
            catch (Exception e)
            {
                return ParsingResults.Failed(string.Format("Base64 encoding, conversion to byte[] failed. Error: {0}", e.Message));
            }
        }

        /// <summary>
        /// Builds the name from the numeric value of the enum, e.g. a value of 2 asks for
        /// "ISO-8859-2". If GetEncoding throws for any reason, such as an unknown name or a table
        /// that is not available on the platform, ASCII is used instead. ASCII decodes bytes above
        /// 0x7F as '?' and encodes characters outside ASCII as '?'.
        /// </summary>
        private static Encoding GetEncoding(CodeTableIndex codeTableIndex)
        {
            try
            {
                return Encoding.GetEncoding("ISO-8859-" + (int)codeTableIndex);
            }
            catch (Exception)
            {
                return Encoding.ASCII;
            }
        }
    }
}
