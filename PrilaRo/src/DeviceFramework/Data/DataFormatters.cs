/*
 * Converts values between a device's raw form and a typed form, driven by a format string shaped
 * "type:spec" that GetSplitParameter splits. GetValueFromFormatted works in the reading direction
 * and GetFormattedFromValue in the building direction. Both dispatch on the lower-cased type to
 * private helpers: float reuses one helper with the scaling inverted when building, and datetime
 * and parameter use a separate helper for each direction. A failed helper result gets a
 * direction-specific context message prepended, and an empty format passes the value through
 * unchanged. The padding helpers and ToFixedSize fit byte fields and strings to a fixed width.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using PrilaRo.DeviceFramework.BinaryParser;
using PrilaRo.DeviceFramework.CommonTypes;

namespace PrilaRo.DeviceFramework.Data
{
    public static class DataFormatters
    {
        public static ParsingResults GetValueFromFormatted(object value, string format)
        {
            // An empty or null format means no conversion, so the value comes back as it is, even
            // when it is null.
            if (string.IsNullOrEmpty(format))
            {
                return ParsingResults.Complete(value);
            }

            var formatParam = GetSplitParameter(format);
            switch (formatParam.Type)
            {
            case "datetime":
                var dateTimeResult = FormatToDateTime(value, formatParam.Format);
                return dateTimeResult.IsComplete ? dateTimeResult : dateTimeResult.PrependMessage("Formatting Datetime value.");
            case "float":
                var floatResult = FormatFloat(value, formatParam.Format, false);
                return floatResult.IsComplete ? floatResult : floatResult.PrependMessage("Formatting Float value.");
            case "floattruncate":
                var floatTruncateResult = FloatTruncate(value, formatParam.Format);
                return floatTruncateResult.IsComplete ? floatTruncateResult : floatTruncateResult.PrependMessage("Formatting FloatTruncate value.");
            case "parameter":
                var parameterResult = FormatToParameter(value, formatParam.Format);
                return parameterResult.IsComplete ? parameterResult : parameterResult.PrependMessage("Formatting Parameter value.");
            }

            // Any type name not matched above ends here as Invalid, including a bare name with no
            // colon such as "hex".
            return ParsingResults.Invalid($"The data format type '{formatParam.Type}' is not supported.");
        }

        private static ParsingResults FormatToParameter(object value, string divisor)
        {
            // Only strings are split. With the divisor "=": " id = 5 " gives name "id" and value
            // "5"; "id" gives name "id" with a null value; "id=" gives the value "" rather than
            // null; and "=5" turns the value into the name, with a null value.
            var valueStr = value as string;
            if (valueStr == null)
            {
                return ParsingResults.Invalid($"The value type is '{(value != null ? value.GetType().Name : "null")}', only string type can be formatted as a parameter.");
            }

            // Format from GetSplitParameter is never null, so empty is the only missing case. An
            // empty divisor would otherwise match at index 0.
            if (divisor == string.Empty)
            {
                return ParsingResults.Invalid("The specified parameter divisor is empty.");
            }

            // Only the first occurrence splits the string, so later divisors stay inside the
            // value: "a=b=c" gives name "a" and value "b=c".
            var index = valueStr.IndexOf(divisor, StringComparison.InvariantCulture);
            if (index == -1)
            {
                var singleValueTrimmed = valueStr.Trim();
                return singleValueTrimmed.Length == 0 ? ParsingResults.Failed("The value is empty.") :
                    ParsingResults.Complete(new Parameter(name: singleValueTrimmed, value: null));
            }

            // The value starts right after the whole divisor, whatever its length.
            var valueStartIndex = index + divisor.Length;
            var paramName = valueStr.Substring(0, index).Trim();
            var paramValue = valueStartIndex < valueStr.Length ? valueStr.Substring(valueStartIndex, valueStr.Length - valueStartIndex).Trim() : "";

            if (paramName.Length != 0)
            {
                return ParsingResults.Complete(new Parameter(name: paramName, value: paramValue));
            }

            if (paramValue.Length != 0) 
            {
                return ParsingResults.Complete(new Parameter(name: paramValue, value: null));
            }

            return ParsingResults.Failed("The divisor is present, but the id and value of the parameter is empty.");
        }

        private static ParsingResults FloatTruncate(object value, string format)
        {
            if (value == null)
            {
                return ParsingResults.Invalid("The provided value is null.");
            }

            if (string.IsNullOrEmpty(format))
            {
                return ParsingResults.Invalid("The provided format specification is empty.");
            }

            int floatingPoint;
            // Spaces are removed so that a spec like " 2", left over from the split, still parses.
            var noSpaces = format.Where(ch => ch != ' ').ToArray();
            try
            {
                floatingPoint = int.Parse(new string(noSpaces));
            }
            catch (Exception e)
            {
                return ParsingResults.Failed($"Parsing floating point count '{format}' to an integer. Error: {e.Message}.");
            }

            decimal decimalValue;
            if (!DataConverters.TryObjectToDecimal(value, out decimalValue))
            {
                return ParsingResults.Failed($"Unable to format the floating point number data type '{value.GetType().Name}', value '{value}' to decimal.");
            }

            // Digits beyond the given count are cut toward zero, not rounded. With "2", 3.14159
            // gives 3 + 14/100 = 3.14, and -3.149 gives -3.14. Both directions apply the same cut.
            var multiplier = (decimal)Math.Pow(10, floatingPoint);
            var integralPart = Math.Truncate(decimalValue);
            var floatingPart = decimalValue - integralPart;
            return ParsingResults.Complete(integralPart + (Math.Truncate(floatingPart * multiplier) / multiplier));
        }

        private static ParsingResults FormatFloat(object value, string format, bool isBuilding)
        {
            if (value == null)
            {
                return ParsingResults.Invalid("The provided value is null.");
            }

            if (string.IsNullOrEmpty(format))
            {
                return ParsingResults.Invalid("The provided format specification is empty.");
            }

            int floatingPointIndex;
            var noSpaces = format.Where(ch => ch != ' ').ToArray();
            try
            {
                floatingPointIndex = int.Parse(new string(noSpaces));
            }
            catch (Exception e)
            {
                return ParsingResults.Failed($"Parsing floating point index '{format}' to an integer. Error: {e.Message}.");
            }

            // Reading divides by 10^n and building multiplies, so the two directions undo each
            // other. With "2", 1234 reads as 12.34, and 12.34 builds back to 1234.
            if (isBuilding)
            {
                floatingPointIndex = -floatingPointIndex;
            }

            decimal decimalValue;
            if (!DataConverters.TryObjectToDecimal(value, out decimalValue))
            {
                return ParsingResults.Invalid($"Parsing number data type '{value.GetType().Name}', value '{value}' to decimal.");
            }

            try
            {
                if (floatingPointIndex > 0)
                {
                    // 10^n is built as a checked int product, so an n of 10 or more overflows.
                    // That case, like a decimal result out of range, ends in the OverflowException
                    // branch.
                    return ParsingResults.Complete(decimalValue / (decimal)Enumerable.Range(start: 1, count: floatingPointIndex).Aggregate(1, (current, next) => checked(current*10)));
                }

                if (floatingPointIndex < 0)
                {
                    return ParsingResults.Complete(decimalValue * (decimal)Enumerable.Range(start: 1, count: Math.Abs(floatingPointIndex)).Aggregate(1, (current, next) => checked(current*10)));
                }

                // A count of zero leaves the value unchanged.
                return ParsingResults.Complete(decimalValue);
            }
            catch (OverflowException)
            {
                return ParsingResults.Failed("An overflow occurred.");
            }
            catch (Exception e)
            {
                return ParsingResults.Failed($"Error: {e.Message}");
            }
        }

        private static ParsingResults FormatToDateTime(object value, string format)
        {
            if (value == null)
            {
                return ParsingResults.Invalid("The provided value is null.");
            }

            var valueByteArray = value as byte[];
            if (valueByteArray != null)
            {
                // Each byte becomes at least two decimal digits, so {23, 5, 9} gives "230509". A
                // byte of 100 or more adds three digits.
                value = valueByteArray.Aggregate("", (current, next) => current + next.ToString("D2"));
            }

            if (value is int || value is decimal)
            {
                // Other types, such as long or double, are not converted and fall through to the
                // Invalid result at the end.
                value = value.ToString();
            }

            var valueString = string.Empty;
            try
            {
                valueString = value as string;
                if (valueString != null)
                {
                    // Restores a leading zero that an integer drops: 90523 with "HHmmss" becomes
                    // "090523". At most one character is added.
                    if (valueString.Length + 1 == format.Length)
                    {
                        valueString = "0" + valueString;
                    }
                    // A value that does not match the format exactly makes ParseExact throw, and
                    // the catch below turns that into Failed.
                    return ParsingResults.Complete(DateTime.ParseExact(valueString, format, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e)
            {
               return ParsingResults.Failed($"Parsing '{valueString}' using the formatting '{format}'. Error: {e.Message}.");
            }

            return ParsingResults.Invalid($"The value type '{value.GetType().Name}' is not supported.");
        }

        public static ParsingResults GetFormattedFromValue(object value, string paramName, string format)
        {
            // Uses the same dispatch as GetValueFromFormatted but with the inverse helpers.
            // paramName is used only by the parameter type.
            if (string.IsNullOrEmpty(format))
            {
                return ParsingResults.Complete(value);
            }

            var formatParam = GetSplitParameter(format);
            switch (formatParam.Type)
            {
            case "datetime":
                var dateTimeResult = DateTimeToFormat(value, formatParam.Format);
                return dateTimeResult.IsComplete ? dateTimeResult : dateTimeResult.PrependMessage("Datetime from value."); 
            case "float":
                var floatResult = FormatFloat(value, formatParam.Format, true);
                return floatResult.IsComplete ? floatResult : floatResult.PrependMessage("Float from value.");
            case "floattruncate":
                var floatTruncateResult = FloatTruncate(value, formatParam.Format);
                return floatTruncateResult.IsComplete ? floatTruncateResult : floatTruncateResult.PrependMessage("FloatTruncate from value.");
            case "parameter":
                var parameterResult = ParameterToFormat(value, paramName, formatParam.Format);
                return parameterResult.IsComplete ? parameterResult : parameterResult.PrependMessage("Parameter from value.");
            }

            return ParsingResults.Invalid($"The data format type '{formatParam.Type}' is not supported.");
        }

        private static ParsingResults DateTimeToFormat(object dateTime, string format)
        {
            if (dateTime == null)
            {
                return ParsingResults.Invalid("The provided value is null.");
            }

            // Only a boxed DateTime is accepted; strings and numbers are rejected rather than
            // parsed.
            if (!(dateTime is DateTime))
            {
                return ParsingResults.Invalid($"The value type is '{dateTime.GetType().Name}' instead of DateTime.");
            }

            if (format.Trim() == string.Empty)
            {
                return ParsingResults.Invalid("The provided format is empty.");
            }

            try
            {
                var dt = (DateTime) dateTime;
                return ParsingResults.Complete(dt.ToString(format, CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                return ParsingResults.Failed($"Formatting of DateTime to the format '{format}'. Error: '{e.Message}'.");
            }
        }

        private static ParsingResults ParameterToFormat(object value, string paramName, string divisor)
        {
            if (paramName == null)
            {
                return ParsingResults.Invalid("The provided parameter name is null.");
            }

            paramName = paramName.Trim();
            if (paramName == string.Empty)
            {
                return ParsingResults.Invalid("The provided parameter name is empty.");
            }

            string valueString;
            if (value != null)
            {
                if (!DataConverters.TryObjectToString(value, out valueString))
                {
                    return ParsingResults.Failed($"Parameter value of the type '{value.GetType().Name}', the provided value cannot be converted to string.");
                }

                valueString = valueString.Trim();
            }
            else
            {
                valueString = "";
            }

            // Name and value are joined around the divisor without checking it. "id", "=" and 5
            // give "id=5", and a null value gives "id=".
            return ParsingResults.Complete(paramName + divisor + valueString);
        }

        public struct FormatData
        {
            public string Type { get; set; }

            public string Format { get; set; }
        }
            
        public static FormatData GetSplitParameter(string format)
        {
            // Splits on the first colon only, so a datetime spec may itself contain colons:
            // "DateTime: HH:mm" gives type "datetime" and format " HH:mm". The type is trimmed and
            // lower-cased but the format is kept as written. A missing or trailing colon leaves
            // the format empty.
            var index = format.IndexOf(':');
            if (index == -1)
            {
                return new FormatData { Type = format.Trim().ToLower(), Format = "" };
            }
            var dataStartIndex = index + 1;

            return new FormatData
            {
                Type = format.Substring(0, index).Trim().ToLower(), 
                Format = dataStartIndex < format.Length ? format.Substring(dataStartIndex, format.Length - dataStartIndex) : ""
            };
        }

        /// <summary>
        /// Strips trailing padding for Align.Left and leading padding otherwise. A field made only
        /// of padding returns an empty array. A value whose own edge bytes equal the padding byte
        /// loses them too.
        /// </summary>
        public static byte[] RemovePadding(byte[] data, byte? paddingByte, Align alignValue)
        {
            if (!paddingByte.HasValue)
            {
                // Without a padding byte the same array is returned; otherwise the result is a new
                // array.
                return data;
            }
            return (alignValue != Align.Left) ? data.SkipWhile(bt => bt == paddingByte.Value).ToArray() :
                data.Reverse().SkipWhile(bt => bt == paddingByte.Value).Reverse().ToArray();
        }

        public static ParsingResults AddPadding(byte[] data, byte? paddingByte, Align alignValue, int valueSize, DataEncodingType encoding)
        {
            // A value of exactly the field size is returned as it is, even when no padding byte is
            // given and the encoding has no default.
            if (data.Length == valueSize)
            {
                return ParsingResults.Complete(data);
            }

            if (data.Length > valueSize)
            {
                return ParsingResults.Failed($"The provided data size is '{data.Length}' bytes, that is greater than the allowed variable size of '{valueSize}' bytes.");
            }

            if (!paddingByte.HasValue)
            {
                switch (encoding)
                {
                case DataEncodingType.Ascii:
                case DataEncodingType.Hex:
                    paddingByte = 0x20; // space padding for ASCII and Hex by default
                    break;
                case DataEncodingType.CompressedNumber:
                    paddingByte = 0xFF;  // 0xF padding for the compressed number (BCD will always have 2 0xF digits appended).
                    break;
                case DataEncodingType.PackedBcd:
                case DataEncodingType.Integer:
                case DataEncodingType.IntegerBigEnd:
                case DataEncodingType.Binary:
                    paddingByte = 0x00; // zero padding by default
                    break;
                default:
                    return ParsingResults.Invalid($"The variable encoding '{encoding}' is not supported, unable to determine the padding byte.");
                }
            }

            // The field is first filled with padding and the data is then laid over it.
            // Left-aligned data starts at index 0; any other alignment ends it at the last byte.
            // Example: {1, 2} placed into 4 Binary bytes, right-aligned, gives {0, 0, 1, 2}.
            var result = Enumerable.Repeat(paddingByte.Value, valueSize).ToArray();
            if (alignValue == Align.Left)
            {
                Array.Copy(data, result, data.Length);
            }
            else
            {
                Array.Copy(data, 0, result, result.Length - data.Length, data.Length);
            }
            return ParsingResults.Complete(result);
        }

        public static string ToFixedSize(this string source, int targetSize, Align align = Align.Left, string truncateSign = ".", char paddingChar = ' ')
        {
            if (source == null)
            {
                return null;
            }

            if (source.Length == targetSize)
            {
                return source;
            }

            // A longer string is cut to leave room for the truncate sign, so "abcdef" cut to 4
            // gives "abc.". A shorter string is padded on the right for Left and on the left
            // otherwise.
            if (source.Length >= targetSize)
            {
                return source.Substring(0, (targetSize - truncateSign.Length)) + truncateSign;
            }

            return align == Align.Left ? source.PadRight(targetSize, paddingChar) : source.PadLeft(targetSize, paddingChar);
        }
    }
}
