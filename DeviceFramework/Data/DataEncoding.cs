/*
 * Converts between raw device bytes and .NET values for each DataEncodingType, in both directions,
 * and reports problems as ParsingResults instead of throwing. GetDecodedValue turns a byte array
 * into a string, number or byte array. GetEncodedValue turns a string, number or byte array into
 * bytes. Each one dispatches on the encoding to a private helper or to DataConverters, and when
 * the result is not complete it prepends a short context message, so errors read outermost-first,
 * such as "Encoding Binary." then "from int.". Text encodings resolve their code table through
 * GetEncoding, and the class keeps no state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using DeviceFramework.BinaryParser;
using DeviceFramework.Data;

namespace DeviceFramework.Data
{
	/// <summary>
	/// Data Encoding
	/// </summary>
	public static class DataEncoding
	{
		/// <summary>
		/// Get the value of a byte array encoded with 
		/// <paramref name="dataEncoding"/>.
		/// </summary>
		/// <param name="data">The data to be converted.</param>
		/// <param name="dataEncoding">The <see cref="DataEncodingType"/> of the <paramref name="data"/>.</param>
		public static ParsingResults GetDecodedValue(byte[] data, DataEncodingType dataEncoding, 
			CodeTableIndex codeTableIndex = CodeTableIndex.Cti01Latin1WesternEuropean)
		{
			// A null array is reported as Invalid before the encoding is looked at.
			if (data == null)
				return ParsingResults.Invalid("The provided data to decode is null.");

			switch (dataEncoding)
			{
				// The bytes are read as text in the code table chosen by codeTableIndex, or as
				// ASCII when GetEncoding cannot resolve that table.
				case DataEncodingType.Ascii:
					return ParsingResults.Complete(GetEncoding(codeTableIndex).GetString(data));

				case DataEncodingType.Hex:
					return ParsingResults.Complete(data.ToHex());

				case DataEncodingType.Integer:
					// DecodeInteger reads its input little-endian, with the least significant byte
					// first.
					var dataInt = DecodeInteger(data.ToArray());
					return dataInt.IsComplete ? dataInt : dataInt.PrependMessage("Decoding Integer.");

				case DataEncodingType.IntegerBigEnd:
					// Reversing first turns big-endian input into the order DecodeInteger expects:
					// {0x01, 0x00} becomes {0x00, 0x01}, which decodes to 256 rather than 1.
					var dataBigEndInt = DecodeInteger(data.Reverse().ToArray());
					return dataBigEndInt.IsComplete ? dataBigEndInt : dataBigEndInt.PrependMessage("Decoding Big Endian Integer.");

				case DataEncodingType.CompressedNumber:
					var dataCptNr = DataConverters.CompressedNumberToString(data);
					return dataCptNr.IsComplete ? dataCptNr : dataCptNr.PrependMessage("Decoding Compressed Number.");

				case DataEncodingType.PackedBcd:
					var dataPbcd = DataConverters.PbcdToString(data);
					return dataPbcd.IsComplete ? dataPbcd : dataPbcd.PrependMessage("Decoding Packed BCD Number.");

				case DataEncodingType.Binary:
					// Binary needs no conversion, because the bytes themselves are the value.
					return ParsingResults.Complete(data);

				case DataEncodingType.Base64:
					try
					{
						// The bytes are taken as ASCII Base64 text and the result is the decoded
						// bytes, so the bytes of "AQID" give {0x01, 0x02, 0x03}. Only a
						// FormatException from malformed text is caught and turned into Failed.
						return ParsingResults.Complete(Convert.FromBase64String(Encoding.ASCII.GetString(data)));
					}
					catch (FormatException ex)
					{
						return ParsingResults.Failed(string.Format("Decoding Base64 failed. Error: {0}", ex.Message));
					}

				// Encoding values without a case end here as Invalid, and the message names the
				// value.
				default:
					return ParsingResults.Invalid(string.Format("The data encoding '{0}' is not implemented. "
						+ "Unable to extract the data from bytes.", dataEncoding));
			}
		}

		/// <summary>
		/// Decodes a little-endian unsigned integer of up to 12 bytes.
		/// </summary>
		/// <returns>The decoded value as a <see cref="decimal"/>, or a failure.</returns>
		private static ParsingResults DecodeInteger(byte[] data)
		{
			// An empty array gives a Failed result, not zero.
			if (data.Length == 0)
				return ParsingResults.Failed("Unable to decode integer, the provided array length is zero.");

			// Up to four bytes fit an unsigned 32-bit accumulator, so the shift below cannot lose
			// bits.
			if (data.Length <= 4)
			{
				// Reversing puts the most significant byte first, so each step shifts the total
				// left by eight bits and adds the next byte. For example, {0x01, 0x02} reverses to
				// {0x02, 0x01} and gives (2 << 8) + 1 = 513.
				var valueUint = data.Reverse().Aggregate(0u, (current, next) => (current << 8) + next);
				// The conditional mixes int and decimal, and int converts implicitly to decimal,
				// so the argument passed is a decimal in both arms. {0xFF, 0xFF, 0xFF, 0xFF} gives
				// 4294967295 and {0x01} gives 1, both as decimal.
				return ParsingResults.Complete(valueUint <= int.MaxValue ? (int)valueUint : (decimal)valueUint);
			}

			// Five to twelve bytes are accumulated in a decimal, whose 96-bit integer range holds
			// any twelve-byte unsigned value.
			if (data.Length <= 12)
			{
				decimal decimalValue;
				try
				{
					// This is the same most-significant-first fold as the four-byte branch, with a
					// multiply by 256 in place of the shift.
					decimalValue = data.Reverse().Aggregate(new decimal(0),
						(current, next) => (current * 256 + next));
				}
				catch (OverflowException)
				{
					return ParsingResults.Failed("The provided data number does not fit to decimal");
				}

				return ParsingResults.Complete(decimalValue);
			}

			// More than twelve bytes fail, and the message lists the bytes as hex separated by
			// spaces.
			return ParsingResults.Failed(string.Format("Unable to decode an integer value, the data size "
				+ "is {0} bytes, but the maximum for an integer is 16 bytes. Data: {1}",
				data.Length, data.ToHex(' ')));
		}

		/// <summary>
		/// Get the value encoded to bytes array with 
		/// <paramref name="dataEncoding"/>, from <paramref name="value"/>.
		/// </summary>
		/// <param name="value">The data to be converted.</param>
		/// <param name="dataEncoding">The <see cref="DataEncodingType"/> of the <paramref name="value"/> 
		/// to be converted to bytes.</param>
		public static ParsingResults GetEncodedValue(object value, DataEncodingType dataEncoding,
			CodeTableIndex codeTableIndex = CodeTableIndex.Cti01Latin1WesternEuropean)
		{
			// A null value is rejected as Invalid before dispatch, so every helper below receives
			// a non-null value.
			if (value == null)
				return ParsingResults.Invalid("The provided value to encode is null.");

			// Each helper checks the runtime type of the boxed value, so the encoding decides
			// which types are accepted. For example, a byte[] is accepted only by Hex, Binary and
			// Base64.
			switch (dataEncoding)
			{
				case DataEncodingType.Ascii:
					return GetEncodedAscii(value, codeTableIndex);

				case DataEncodingType.Hex:
					return GetEncodedHex(value);

				case DataEncodingType.IntegerBigEnd:
					var valueBigEndInt = GetEncodedInteger(value, true);
					return valueBigEndInt.IsComplete ? valueBigEndInt : valueBigEndInt.PrependMessage("Encoding Big-Endian Integer.");

				case DataEncodingType.Integer:
					var valueInt = GetEncodedInteger(value, false);
					return valueInt.IsComplete ? valueInt : valueInt.PrependMessage("Encoding Integer.");

				case DataEncodingType.CompressedNumber:
					var cpNumRes = GetEncodedCompressedNumber(value);
					return cpNumRes.IsComplete ? cpNumRes : cpNumRes.PrependMessage("Encoding Compressed Number.");

				case DataEncodingType.PackedBcd:
					var pbcd = GetEncodedPackedBcd(value);
					return pbcd.IsComplete ? pbcd : pbcd.PrependMessage("Encoding Packed BCD.");

				case DataEncodingType.Binary:
					var bin = GetEncodedBinary(value);
					return bin.IsComplete ? bin : bin.PrependMessage("Encoding Binary.");

				case DataEncodingType.Base64:
					var b64 = GetEncodedBase64(value);
					return b64.IsComplete ? b64 : b64.PrependMessage("Encoding Base64.");

				default:
					return ParsingResults.Invalid(string.Format("The data encoding '{0}' is not implemented. "
						+ "Unable to extract the data from bytes.", dataEncoding));
			}
		}

		/// <summary>
		/// Get the value encoded in ASCII.
		/// </summary>
		/// <param name="value">Supported extraction: <see langword="string"/>, <see cref="int"/>,
		/// <see cref="decimal"/> and <see cref="byte"/>.</param>
		/// <param name="codeTableIndex">
		///		Use this to provide a different code table if needed.
		/// </param>
		private static ParsingResults GetEncodedAscii(object value, CodeTableIndex codeTableIndex)
		{
			try
			{
				// Strings use the same code table lookup as decoding, so decoding and then
				// re-encoding with one index uses one encoding both ways.
				if (value is string)
					return ParsingResults.Complete(GetEncoding(codeTableIndex).GetBytes((string)value));

				// Numbers are written as digit text using ToString() with the current culture, so
				// 12.5m may become "12.5" or "12,5". A byte 7 becomes the character "7", not the
				// byte 0x07.
				if (value is int || value is decimal || value is byte)
					return ParsingResults.Complete(GetEncoding(codeTableIndex).GetBytes(value.ToString()));

				// Any other type fails here, including byte arrays.
				return ParsingResults.Failed(string.Format("ASCII encoding, can't convert the value "
					+ "of the type '{0}' to byte[], the type is not supported.", value?.GetType().Name ?? "null"));
			}
			catch (Exception ex)
			{
				return ParsingResults.Failed(string.Format("ASCII encoding, conversion "
					+ "to byte[] failed. Error: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Encodes the <paramref name="value"/> as HEX data.
		/// </summary>
		/// <param name="value">
		/// Integer: creates hex string and converts to ASCII bytes array.
		/// <see cref="decimal"/>: creates hex string and converts to ASCII bytes array.
		/// </param>
		/// <returns>
		/// <paramref name="value"/> encoded to byte[].
		/// </returns>
		private static ParsingResults GetEncodedHex(object value)
		{
			try
			{
				byte[] encoded;
				// An int is formatted as uppercase hex with at least two digits: 10 gives "0A" and
				// 4096 gives "1000". The output is those ASCII characters, not raw bytes, and a
				// negative int gives its 32-bit two's complement, for example -1 gives "FFFFFFFF".
				if (value is int)
					encoded = Encoding.ASCII.GetBytes(((int)value).ToString("X2"));
				else if (value is decimal)
				{
					// A decimal goes through DataConverters.DecimalToHexString, and an error from
					// it is returned with context added.
					var parsingRes = DataConverters.DecimalToHexString((decimal)value);
					if(parsingRes.IsError)
						return parsingRes.PrependMessage("Encoding HEX from Decimal.");

					// On success Data is cast to string. If it is anything else the cast throws,
					// and the catch below reports that as Failed.
					encoded = Encoding.ASCII.GetBytes((string) parsingRes.Data);
				}
				else if (value is string)
					encoded = Encoding.ASCII.GetBytes((string)value);
				else if (value is byte[])
					encoded = Encoding.ASCII.GetBytes(((byte[])value).ToHex());
				else
					return ParsingResults.Failed(string.Format("HEX encoding, can't convert the value "
						+ "of the type '{0}' to byte[], the type is not supported.", value?.GetType().Name ?? "null"));

				// By this point encoded holds ASCII text. A string is taken as given without
				// checking that it holds hex digits, and a byte array is first written as hex by
				// ToHex.
				return ParsingResults.Complete(encoded);
			}
			catch (Exception ex)
			{
				return ParsingResults.Failed(string.Format("HEX encoding, conversion "
					+ "to byte[] failed. Error: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Get the encoded binary value of <paramref name="value"/>.
		/// </summary>
		/// <param name="value">
		/// Input types: <see cref="string"/>, <see cref="T:byte[]"/>, <see cref="int"/>
		/// and <see cref="decimal"/>.
		/// </param>
		private static ParsingResults GetEncodedBinary(object value)
		{
			// An int or decimal is written little-endian by DataConverters, passing false for
			// isBigEndian, the same order GetEncodedInteger uses for the Integer encoding.
			if (value is int)
			{
				// Negative numbers are refused here before any conversion, and the same check is
				// made for decimal below.
				if ((int)value < 0)
					return ParsingResults.Failed("from int, negative numbers is not supported.");

				var intResult = DataConverters.IntToBytes((int)value, false);
				return intResult.IsComplete ? intResult : intResult.PrependMessage("from int.");
			}

			if (value is decimal)
			{
				if ((decimal)value < 0)
					return ParsingResults.Failed("from decimal, negative numbers is not supported.");

				var dcmlResult = DataConverters.DecimalToBytes((decimal)value, false);
				return dcmlResult.IsComplete ? dcmlResult : dcmlResult.PrependMessage("from decimal.");
			}

			// Strings use plain ASCII rather than a code table, so non-ASCII characters become
			// '?'.
			var strValue = value as string;
			if (strValue != null)
				return ParsingResults.Complete(Encoding.ASCII.GetBytes(strValue));

			// A byte array is passed through unchanged.
			if (value is byte[])
				return ParsingResults.Complete(value);

			// Unknown types give Invalid here, whereas the Ascii, Hex and Base64 helpers return
			// Failed.
			return ParsingResults.Invalid(string.Format("the value type '{0}' is not supported.",
				value?.GetType().Name ?? "null"));
		}

		/// <summary>
		/// Get the encoded packed BCD of <paramref name="value"/>.
		/// </summary>
		/// <param name="value">
		/// Input types: <see cref="string"/>, <see cref="int"/> and <see cref="decimal"/>.
		/// </param>
		private static ParsingResults GetEncodedPackedBcd(object value)
		{
			// A string must parse as a non-negative decimal under the current culture. However,
			// the original string, not the parsed number, is what goes to StringToPackedBcd.
			if (value is string)
			{
				decimal parsed;
				if (!decimal.TryParse((string)value, out parsed))
					return ParsingResults.Failed(string.Format("from string, the value '{0}' "
						+ "cannot be parsed to decimal.", value));

				if (parsed < 0)
					return ParsingResults.Failed("from string, negative numbers is not supported.");

				var res = DataConverters.StringToPackedBcd((string)value);
				return res.IsComplete ? res : res.PrependMessage("from string.");
			}

			if (value is int)
			{
				if ((int)value < 0)
					return ParsingResults.Failed("from int, negative numbers is not supported.");

				// A non-negative int is passed to the converter as its decimal digit text.
				var res = DataConverters.StringToPackedBcd(value.ToString());
				return res.IsComplete ? res : res.PrependMessage("from int.");
			}

			if (value is decimal)
			{
				if ((decimal)value < 0)
					return ParsingResults.Failed("from decimal, negative numbers is not supported.");

				// The fractional part is dropped before conversion, so 12.7m becomes 12, and the
				// text is formatted with the invariant culture.
				var res = DataConverters.StringToPackedBcd(
					Math.Truncate((decimal)value).ToString(CultureInfo.InvariantCulture));
				return res.IsComplete ? res : res.PrependMessage("from decimal.");
			}

			return ParsingResults.Invalid(string.Format("the value type '{0}' is not supported.",
				value?.GetType().Name ?? "null"));
		}

		/// <summary>
		/// Encodes a non-negative number as a compressed number by the same rules as
		/// GetEncodedPackedBcd. A string is checked by parsing but passed on as given, an int is
		/// written with ToString, a decimal is truncated to its integer part, and negatives fail.
		/// </summary>
		private static ParsingResults GetEncodedCompressedNumber(object value)
		{
			if (value is string)
			{
				decimal numParsed;
				if (!decimal.TryParse((string) value, out numParsed))
					return ParsingResults.Failed(string.Format("from string, parsing string '{0}' to a decimal "
						+ "failed.", value));

				if (numParsed < 0)
					return ParsingResults.Failed("from string, negative numbers is not supported.");

				var res = DataConverters.StringToCompressedNumber((string)value);
				return res.IsComplete ? res : res.PrependMessage("from string.");
			}

			if (value is int)
			{
				if ((int) value < 0) return ParsingResults.Failed("from int, negative numbers is not supported.");

				var res = DataConverters.StringToCompressedNumber(value.ToString());
				return res.IsComplete ? res : res.PrependMessage("from int.");
			}

			if (value is decimal)
			{
				if ((decimal) value < 0) return ParsingResults.Failed("from decimal, negative numbers is not supported.");

				var res = DataConverters.StringToCompressedNumber(
					Math.Truncate((decimal) value).ToString(CultureInfo.InvariantCulture));
				return res.IsComplete ? res : res.PrependMessage("from decimal.");
			}

			return ParsingResults.Invalid(string.Format("the value type '{0}' is not supported.", 
				value?.GetType().Name ?? "null"));
		}

		/// <summary>
		/// An int or decimal goes straight to DataConverters in the requested byte order, with no
		/// sign check here. A string must first parse as a non-negative decimal under the current
		/// culture.
		/// </summary>
		private static ParsingResults GetEncodedInteger(object value, bool isBigEndian)
		{
			if (value is int)
			{
				var result = DataConverters.IntToBytes((int)value, isBigEndian);
				return result.IsComplete ? result : result.PrependMessage("Encoding Integer from int.");
			}

			if (value is decimal)
			{
				var result = DataConverters.DecimalToBytes((decimal)value, isBigEndian);
				return result.IsComplete ? result : result.PrependMessage("Encoding Integer from decimal.");
			}

			var valueStr = value as string;
			if (valueStr != null)
			{
				decimal decimalVal;
				if (!decimal.TryParse(valueStr, out decimalVal) || decimalVal < 0)
					return ParsingResults.Failed(string.Format("The string value '{0}' cannot be "
						+ "parsed to a positive decimal.", value));

				var result = DataConverters.DecimalToBytes(decimalVal, isBigEndian);
				if (result.IsError)
					return result.PrependMessage("Encoding Integer from string.");

				// Only the bytes are kept, and they are rewrapped in a new Complete result.
				return ParsingResults.Complete(result.Data);
			}

			return ParsingResults.Invalid(value != null 
				? string.Format("The type '{0}' is not supported.", value.GetType().Name) 
				: "The provided value is null.");
		}

		/// <summary>
		/// Returns the Base64 text of some bytes as ASCII bytes. For example, {0x01, 0x02, 0x03}
		/// gives "AQID", returned as {0x41, 0x51, 0x49, 0x44}. Any exception is caught below and
		/// becomes Failed.
		/// </summary>
		private static ParsingResults GetEncodedBase64(object valueObj)
		{
			try
			{
				var bytes = valueObj as byte[];
				if (bytes != null)
					return ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String(bytes)));

				var str = valueObj as string;
				// A string is first turned into ASCII bytes, so non-ASCII characters become '?'
				// before the Base64 step.
				if (str != null)
					return ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(str))));

				if (valueObj is int)
				{
					// Numbers are converted big-endian here, the opposite order from the Binary
					// encoding, and the Data of a complete result is cast to byte[].
					var intRes = DataConverters.IntToBytes((int) valueObj, true);
					return intRes.IsComplete
						? ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String((byte[])intRes.Data)))
						: intRes.PrependMessage("Encoding integer to bytes failed.");
				}

				if (valueObj is decimal)
				{
					var decRes = DataConverters.DecimalToBytes((decimal) valueObj, true);
					return decRes.IsComplete
						? ParsingResults.Complete(Encoding.ASCII.GetBytes(Convert.ToBase64String((byte[])decRes.Data)))
						: decRes.PrependMessage("Encoding decimal to bytes failed.");
				}

				return ParsingResults.Failed(string.Format("Base64 encoding, can't convert the value "
					+ "of the type '{0}' to byte[], the type is not supported.", valueObj?.GetType().Name ?? "null"));
			}
			catch (Exception ex)
			{
				return ParsingResults.Failed(string.Format("Base64 encoding, conversion "
					+ "to byte[] failed. Error: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Gets the ISO-8859 encoding of .NET for the code table, falling back to ASCII.
		/// </summary>
		/// <param name="codeTableIndex">The code table index.</param>
		private static Encoding GetEncoding(CodeTableIndex codeTableIndex)
		{
			try
			{
				// The index value is appended to the name, so an index whose value is 1 asks for
				// "ISO-8859-1". The lookup succeeds only where the value is an ISO-8859 part
				// number the runtime provides.
				return Encoding.GetEncoding("ISO-8859-" + (int)codeTableIndex);
			}
			catch (Exception)
			{
				// Any lookup failure falls back to ASCII without reporting it, so callers cannot
				// tell that the requested table was not used.
				return Encoding.ASCII;
			}
		}
	}
}
