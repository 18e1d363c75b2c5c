namespace DeviceFramework.Data
{
    #region Imports

    using System;
    using System.Linq;
    #endregion

    /// <summary>
    /// Formatters for values
    /// </summary>
    public static class DataFormatters
    {
        #region Methods

        /// <summary>
        /// It formats the provided value using the specified format (type and formatting specification).
        /// The type specified in the format is used to determine the convertion function. The arguments provided
        /// in the format is used to set the conversion function.
        /// </summary>
        /// <param name="value">The value to be converted.</param>
        /// <param name="format">The type (first) and arguments (second) of the formatting operation.</param>
        /// <returns>A successfully result containing the formatted value, a failed result containing the reason of the
        /// error otherwise.</returns>
        public static DeviceFramework.BinaryParser.ParsingResults GetValueFromFormatted(object value, string format)
        {
            // An empty format means no conversion and the value is passed through unchanged.
            if (string.IsNullOrEmpty(format))
                return DeviceFramework.BinaryParser.ParsingResults.Complete(value);

            FormatData splitFormat;
            splitFormat = GetSplitParameter(format);

            switch (splitFormat.Type)
            {
                case "datetime":
                    var datetime = FormatToDateTime(value, splitFormat.Format);
                    return datetime.IsComplete ? datetime : datetime.PrependMessage("Formatting Datetime value.");

                case "float":
                    var floatNumber = FormatFloat(value, splitFormat.Format, false);
                    return floatNumber.IsComplete ? floatNumber : floatNumber.PrependMessage("Formatting Float value.");

                case "floattruncate":
                    var floatTruncate = FloatTruncate(value, splitFormat.Format);
                    return floatTruncate.IsComplete ? floatTruncate : floatTruncate.PrependMessage("Formatting FloatTruncate value.");

                case "parameter":
                    var parameter = FormatToParameter(value, splitFormat.Format);
                    return parameter.IsComplete ? parameter : parameter.PrependMessage("Formatting Parameter value.");

                default:
                    return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                        string.Format("The data format type '{0}' is not supported.", splitFormat.Type));
            }
        }

        private static DeviceFramework.BinaryParser.ParsingResults FormatToParameter(object value, string divisor)
        {
            var stringToFormat = value as string;
            if (stringToFormat == null)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                    string.Format("The value type is '{0}', only string type can be formatted as a parameter.",
                        value != null ? value.GetType().Name : "null"));

            // An empty divisor would be found at index 0 of every string, so it is rejected before
            // searching.
            if (divisor == string.Empty)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                    "The specified parameter divisor is empty.");

            int divisorIndex;
            // Only the first occurrence of the divisor splits the text, so with "=" the text
            // "a=b=c" gives key "a" and value "b=c".
            if ((divisorIndex = stringToFormat.IndexOf(divisor, StringComparison.InvariantCulture)) == -1)
            {
                //Without divisor, parameter is only value
                var onlyValue = stringToFormat.Trim();

                if (onlyValue.Length == 0)
                    return DeviceFramework.BinaryParser.ParsingResults.Failed(
                        "The value is empty.");

                return DeviceFramework.BinaryParser.ParsingResults.Complete(
                    new DeviceFramework.CommonTypes.Parameter(onlyValue));
            }

            var key = stringToFormat.Substring(0, divisorIndex).Trim();

            var nextIndex = divisorIndex + divisor.Length;
            var value2 = nextIndex < stringToFormat.Length
                ? stringToFormat.Substring(nextIndex, stringToFormat.Length - nextIndex).Trim()
                : "";

            // An empty value after the divisor is still a keyed parameter, so "key=" gives key
            // "key" with an empty value.
            if (key.Length > 0)
                return DeviceFramework.BinaryParser.ParsingResults.Complete(
                    new DeviceFramework.CommonTypes.Parameter(key, value2));

            // With an empty key but a value, as in "=5", the result is a value-only parameter, the
            // same shape as text without any divisor.
            if (value2.Length > 0)
                return DeviceFramework.BinaryParser.ParsingResults.Complete(
                    new DeviceFramework.CommonTypes.Parameter(value2));

            return DeviceFramework.BinaryParser.ParsingResults.Failed(
                "The divisor is present, but the id and value of the parameter is empty.");
        }

        private static DeviceFramework.BinaryParser.ParsingResults FloatTruncate(
            object value,
            string format)
        {
            if (value == null)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                    "The provided value is null.");

            if (string.IsNullOrEmpty(format))
                return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                    "The provided format specification is empty.");

            int exp;
            // It is necessary to strip blank spaces
            try
            {
                // Spaces are removed before parsing so a spec such as "floattruncate: 2" still
                // yields 2; any other non-digit makes the parse throw and the method fails.
                exp = int.Parse(new string(format.Where(ch => ch != ' ').ToArray()));
            }
            catch (Exception exception)
            {
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    string.Format("Parsing floating point count '{0}' to an integer. Error: {1}.",
                        format,
                        exception.Message));
            }

            decimal number;
            if (DeviceFramework.Data.DataConverters.TryObjectToDecimal(value, out number) == false)
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    string.Format(
                        "Unable to format the floating point number data type '{0}', value '{1}' to decimal.",
                        value.GetType().Name,
                        value));

            // Only the fractional part is cut, so the integer part keeps full precision: 12.3456
            // with 2 places gives 12 + Truncate(34.56)/100 = 12.34, and -1.239 gives -1.23 because
            // truncation goes toward zero.
            var mul = (decimal)System.Math.Pow(10, exp);
            var integer = System.Math.Truncate(number);
            var dec = number - integer;
           
            // The same truncation serves both reading and building, so this format is symmetric
            // and has no direction flag.
            var target = DeviceFramework.BinaryParser.ParsingResults.Complete((decimal)(integer + System.Math.Truncate(dec * mul) / mul));
            return target;
        }

        private static DeviceFramework.BinaryParser.ParsingResults FormatFloat(
            object value,
            string format,
            bool isBuilding)
        {
            if (value == null)
              return DeviceFramework.BinaryParser.ParsingResults.Invalid("The provided value is null.");

            if (string.IsNullOrEmpty(format))
               return DeviceFramework.BinaryParser.ParsingResults.Invalid("The provided format specification is empty.");

            int index;
            // It is necessary to strip blank spaces
            try
            {
                index = int.Parse(new string(format.Where(ch => ch != ' ').ToArray()));
            }
            catch (Exception exception)
            {
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    string.Format("Parsing floating point index '{0}' to an integer. Error: {1}.",
                        format,
                        exception.Message));
            }

            // Building a value reverses the direction of the scaling: the same index that divides
            // on read multiplies on write, so 123.45 with index 2 becomes 12345.
            if (isBuilding)
                index = -index;

            decimal number;
            if (DeviceFramework.Data.DataConverters.TryObjectToDecimal(value, out number) == false)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                    string.Format("Parsing number data type '{0}', value '{1}' to decimal.",
                        value.GetType().Name,
                        value));

            try
            {
                    if (index > 0)
                    {
                       // A positive index divides by 10^index, so 12345 with index 2 gives 123.45;
                       // the power is built as an int under checked arithmetic, so an index of 10
                       // or more overflows and is reported as a failure.
                       return  DeviceFramework.BinaryParser.ParsingResults.Complete(number / Enumerable.Aggregate(Enumerable.Range(1, index), 1,
                            (current, next) => checked(current * 10)));
                    }
                    if (index < 0)
                    {
                        // A negative index multiplies by 10^|index|, so 1.5 with index -3 gives
                        // 1500; the decimal product itself can also overflow and lands in the
                        // OverflowException branch.
                        return DeviceFramework.BinaryParser.ParsingResults.Complete(number * Enumerable.Aggregate(Enumerable.Range(1, Math.Abs(index)), 1,
                            (current, next) => checked(current * 10)));
                    }
                return DeviceFramework.BinaryParser.ParsingResults.Complete(number);
            }
            catch (OverflowException)
            {
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    "An overflow occurred.");
            }
            catch (Exception ex)
            {
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    string.Format("Error: {0}", ex.Message));
            }
        }

        private static DeviceFramework.BinaryParser.ParsingResults FormatToDateTime(object value, string format)
        {
            if (value == null)
              return  DeviceFramework.BinaryParser.ParsingResults.Invalid("The provided value is null.");

            var byteValue = value as byte[];
            // Each byte is written as its decimal text padded to two digits, so { 1, 12 } becomes
            // "0112"; bytes of 0 to 9 give two digits with a leading zero.
            if (byteValue != null)
                value = byteValue.Aggregate("", (current, next) => current + next.ToString("D2")); 

            // Only int and decimal are turned into text; other numeric types such as long or byte
            // fall through and are rejected as unsupported.
            if (value is int || value is decimal)
                value = value.ToString();

            var datetime = string.Empty;

            try
            {
                datetime = value as string;

                if (datetime != null)
                {
                    // A digit string one character shorter than the pattern is taken as having
                    // lost a leading zero, so "10524" with "MMddyy" becomes "010524"; only a
                    // difference of exactly one is corrected.
                    if (datetime.Length + 1 == format.Length)
                        datetime = "0" + datetime;

                    // Parsing uses the invariant culture so month and day names and separators do
                    // not depend on the machine's settings.
                    return DeviceFramework.BinaryParser.ParsingResults.Complete(
                     DateTime.ParseExact(datetime, format, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    string.Format("Parsing '{0}' using the formatting '{1}'. Error: {2}.",
                        datetime,
                        format,
                        ex.Message));
            }
            // Reached only when the value is neither a string nor one of the converted types,
            // since string values either return or throw above.
            return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                string.Format("The value type '{0}' is not supported.", value.GetType().Name));
        }

        /// <summary>
        /// It formats the provided value using the specified format (type and formatting specification).
        /// The type specified in the format is used to determine the convertion function. The arguments
        /// provided in the format is used to set the conversion function.
        /// </summary>
        /// <param name="value">The value to be converted.</param>
        /// <param name="paramName">The name of the parameter, this is required if conversion is a Parameter type.</param>
        /// <param name="format">The type (first) and arguments (second) of the formatting operation.</param>
        /// <returns>A successfully result containing the formatted object, a failed result containing the
        /// reason of the error otherwise.</returns>
        public static DeviceFramework.BinaryParser.ParsingResults GetFormattedFromValue(object value, string paramName, string format)
        {
            // An empty format passes the value through unchanged, mirroring the read direction.
            if (string.IsNullOrEmpty(format))
                return DeviceFramework.BinaryParser.ParsingResults.Complete(value);

            FormatData splitFormat;
            splitFormat = GetSplitParameter(format);

            switch (splitFormat.Type)
            {
                case "datetime":
                    var datetime = DateTimeToFormat(value, splitFormat.Format);
                    return datetime.IsComplete ? datetime : datetime.PrependMessage("Datetime from value.");

                case "float":
                    var floatNumber = FormatFloat(value, splitFormat.Format, true);
                    return floatNumber.IsComplete ? floatNumber : floatNumber.PrependMessage("Float from value.");

                case "floattruncate":
                    var floatTruncate = FloatTruncate(value, splitFormat.Format);
                    return floatTruncate.IsComplete ? floatTruncate : floatTruncate.PrependMessage("FloatTruncate from value.");

                case "parameter":
                    var parameter = ParameterToFormat(value, paramName, splitFormat.Format);
                    return parameter.IsComplete ? parameter : parameter.PrependMessage("Parameter from value.");

                default:
                    return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                        string.Format("The data format type '{0}' is not supported.", splitFormat.Type));
            }
        }

        private static DeviceFramework.BinaryParser.ParsingResults DateTimeToFormat(object dateTime, string format)
        {
            if (dateTime == null)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid("The provided value is null.");

            if (dateTime is DateTime == false)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                    string.Format("The value type is '{0}' instead of DateTime.",
                        dateTime.GetType().Name));

            // A format holding only spaces is rejected as well as an empty one.
            if (format.Trim() == string.Empty)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid("The provided format is empty.");
            try
            {
                // No culture is passed, so names and separators in the output follow the current
                // thread culture.
                return DeviceFramework.BinaryParser.ParsingResults.Complete(((DateTime)dateTime).ToString(format));
            }
            catch (Exception ex)
            {
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    string.Format("Formatting of DateTime to the format '{0}'. Error: '{1}'.",
                        format,
                        ex.Message));
            }
        }

        private static DeviceFramework.BinaryParser.ParsingResults ParameterToFormat(
            object value,
            string paramName,
            string divisor)
        {
            if (paramName == null)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid("The provided parameter name is null.");

            paramName = paramName.Trim();
            if (paramName == string.Empty)
                return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                    "The provided parameter name is empty.");

            string valueStr;
            if (value != null)
            {
                if (DataConverters.TryObjectToString(value, out valueStr) == false)
                    return DeviceFramework.BinaryParser.ParsingResults.Failed(
                        string.Format("Parameter value of the type '{0}', the provided value cannot be converted to string.",
                            value.GetType().Name));

                valueStr = valueStr.Trim();
            }
            else
                valueStr = "";

            // The divisor is inserted as given, without trimming, so it must match what
            // FormatToParameter expects on read; a null value yields "name" plus the divisor and
            // nothing after it.
            return DeviceFramework.BinaryParser.ParsingResults.Complete(paramName + divisor + valueStr);
        }

        /// <summary>
        /// In a format string is possible to set a formating modifier in the format,
        /// like 'dd:mm:yyyy', using ':' to separate the formatting modifier from the format.
        /// This method extracts the formatting modifier and the format, and set then in the
        /// returned structure.
        /// </summary>
        /// <param name="format">The format containing the formatting modifier.</param>
        /// <returns>A structure containing the formatting modifier and the format separeted,
        /// a null formatting modifier if it is no specified.</returns>
        public static FormatData GetSplitParameter(string format)
        {
            // Only the first colon separates type from spec, so "datetime:HH:mm:ss" keeps
            // "HH:mm:ss" intact as the spec.
            var colonIndex = format.IndexOf(':');
            if (colonIndex == -1)
                return new FormatData
                {
                    Type = format.Trim().ToLower(),
                    Format = ""
                };

            var nextIndex = colonIndex + 1;
            return new FormatData
            {
                Type = format.Substring(0, colonIndex).Trim().ToLower(),
                Format = nextIndex < format.Length ? format.Substring(nextIndex, format.Length - nextIndex) : ""
            };
        }

        /// <summary>
        /// To remove padding characters from an hexadecimal provided value.
        /// </summary>
        /// <param name="data">The data with the padding characters.</param>
        /// <param name="paddingByte">The padding character set to remove, null to remove all padding caracters.</param>
        /// <param name="alignValue">The side of the data to align and clean with padding characters.</param>
        /// <returns>The data without the padding character.</returns>
        public static byte[] RemovePadding(this byte[] data, byte? paddingByte, Align alignValue)
        {
            // Removing padding characters
            if (paddingByte.HasValue == false)
                return data;

            // Left alignment strips trailing padding bytes and right alignment strips leading
            // ones; every matching byte on that side is removed, including one that belongs to the
            // data, so a value of all padding bytes becomes empty.
            return
                alignValue == Align.Left
                    ? data.Reverse().SkipWhile(bt => bt == paddingByte.Value).Reverse().ToArray()
                    : data.SkipWhile(bt => bt == paddingByte.Value).ToArray();
        }

        /// <summary>
        /// It add padding characters in the target data to fit the target size if needed.
        /// The padding byte to be added can be set explicitly or using a value type, such
        /// as numbers are added by zeros and chars by spaces generally.
        /// </summary>
        /// <param name="data">The data to receive the padding character.</param>
        /// <param name="paddingByte">The byte to be added in the padding operation, null to choose the byte automatically.</param>
        /// <param name="alignValue">The side of the data to apply the padding character.</param>
        /// <param name="valueSize">The size of the data that, lesser than that size, can be added by padding characters.</param>
        /// <param name="encoding">The encoding to decide the padding charactere when set different of null.</param>
        /// <returns>The provided data with applyed padding characters.</returns>
        public static DeviceFramework.BinaryParser.ParsingResults AddPadding(byte[] data, byte? paddingByte, Align alignValue, int valueSize, DataEncodingType encoding)
        {
            //No padding is needed
            if (data.Length == valueSize)
                return DeviceFramework.BinaryParser.ParsingResults.Complete(data);

            // Data longer than the target is never cut; the caller gets a failure.
            if (data.Length > valueSize)
                return DeviceFramework.BinaryParser.ParsingResults.Failed(
                    string.Format("The provided data size is '{0}' bytes, that is greater than the allowed variable size of '{1}' bytes.",
                    data.Length,
                    valueSize));

            // Without an explicit byte, text encodings pad with a space, CompressedNumber with
            // 0xFF and numeric or binary encodings with zero.
            if (paddingByte == null)
            {
                // Create a sensitive padding character considering the context
                switch (encoding)
                {
                    case DataEncodingType.Ascii:
                    case DataEncodingType.Hex:
                        paddingByte = 0x20;
                        break;
                    case DataEncodingType.CompressedNumber:
                        paddingByte = 0xFF;
                        break;
                    case DataEncodingType.PackedBcd:
                    case DataEncodingType.Integer:
                    case DataEncodingType.IntegerBigEnd:
                    case DataEncodingType.Binary:
                        paddingByte = 0x00;
                        break;
                    default:
                        return DeviceFramework.BinaryParser.ParsingResults.Invalid(
                            string.Format("The variable encoding '{0}' is not supported, unable to determine the padding byte.",
                            encoding));
                }
            }
            // The buffer starts filled with padding and the data is copied over one end, so left
            // alignment pads on the right and right alignment pads on the left.
            var completeResult = Enumerable.Repeat(paddingByte.Value, valueSize).ToArray();

            if (alignValue == Align.Left)
                Array.Copy(data, completeResult, data.Length);
            else
                Array.Copy(data, 0, completeResult, completeResult.Length - data.Length, data.Length);

            return DeviceFramework.BinaryParser.ParsingResults.Complete(completeResult);
        }
        #endregion

        #region Structures

        /// <summary>
        /// Structure that represents a splitted format containing the format type and
        /// a formatting modifier for this type of format.
        /// </summary>
        public struct FormatData
        {
            string fFormat;
            string fType;

            /// <summary>
            /// The type of the format.
            /// </summary>
            public string Type
            {
                get { return fType; }
                set { fType = value; }
            }

            /// <summary>
            /// The formatting modifier for the format type.
            /// </summary>
            public string Format
            {
                get { return fFormat; }
                set { fFormat = value; }
            }
        }
        #endregion

        #region Text Formatters

        /// <summary>
        /// Converts the string to a fixed size string, padding with a specified character if the
        /// current size is lower than the target size.
        /// </summary>
        /// <param name="source">The string to be fixed.</param>
        /// <param name="targetSize">The target size of the returned result.</param>
        /// <param name="align">The side to apply the padding character, when necessary.</param>
        /// <param name="truncateSign">The sign placed in the last position of the string to indicate that the string is truncated.</param>
        /// <param name="paddingChar">The padding characters to be added in the string when the current
        /// size is lower than the target size.</param>
        /// <returns>The string in the target size if needed.</returns>
        public static string ToFixedSize(
                                    this string source,
                                    int targetSize,
                                    Align align = Align.Left,
                                    string truncateSign = ".",
                                    char paddingChar = ' ')
        {
            if (source == null)
                return null;

            if (source.Length == targetSize)
                return source;

            // Left alignment keeps the text on the left and pads on the right, and right alignment
            // the reverse.
            if (source.Length < targetSize)
                return align == Align.Left
                         ? source.PadRight(targetSize, paddingChar)
                         : source.PadLeft(targetSize, paddingChar);

            // Too long a source is cut so the result, including the sign, is exactly targetSize
            // long: "abcdef" at size 4 with "." gives "abc."; a sign longer than targetSize makes
            // Substring throw.
            return source.Substring(0, targetSize - truncateSign.Length) + truncateSign;
        }
        #endregion
    }
}
