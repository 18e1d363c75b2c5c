namespace DeviceFramework.BinaryParser
{
    using System;
    using System.Linq;
    using System.Text;
    using DeviceFramework.Data;
    using Parameter = DeviceFramework.CommonTypes.Parameter;

    /// <summary>
    /// One field of a binary message template, used both to parse a received message and to build
    /// an outgoing command; a set Value acts as the expected value when parsing.
    /// </summary>
    public class VariableItem : ICloneable
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public DataEncodingType Encoding { get; set; }
        public string Format { get; set; }
        public int? Size { get; set; }
        public int? MaxSize { get; set; }

        public Align AlignValue { get; set; }
        public byte? PaddingByte { get; set; }

        public byte[][] StopBytes { get; set; }

        public byte[] Source { get; set; }

        #region Output
        /// <summary>
        /// Log text: the raw bytes in hex when Source is set, otherwise the value, followed by its
        /// decoded form when Value still holds raw bytes.
        /// </summary>
        public override string ToString()
        {
            StringBuilder varOutput = new StringBuilder();

            if (Source != null)
            {
                // Only the zero-length case can reach here, because a null Source takes the outer
                // else branch.
                if (Source == null || Source.Length == 0)
                {
                    varOutput.Append("[No Data]");
                    return varOutput.ToString();
                }
                else
                {
                    varOutput.Append($"[{BitConverter.ToString(Source).Replace('-', ' ')}]");

                    //If ObjectCoding is binary print only the hex, else print also the decoded value
                    if (Encoding == DataEncodingType.Binary)
                    {
                        return varOutput.ToString();
                    }
                    else
                    {
                        //Variables without names
                        if (Name == null)
                        {
                            //If the value was decoded to DateTime - format it and print
                            if (Format != null && Format.StartsWith("datetime", StringComparison.InvariantCultureIgnoreCase) &&
                                Value is DateTime dateValue)
                            {
                                // Datetime formats carry the display pattern after the "datetime"
                                // prefix, so the pattern is split out of Format before printing.
                                varOutput.Append($" - '{dateValue.ToString(DataFormatters.GetSplitParameter(Format).Format)}'");
                            }
                            else // print value as is
                            {
                                varOutput.Append($" - '{Value.ObjectToString()}'");
                            }
                        }
                        else //Variables with name (parameters)
                        {
                            varOutput.Append($", Parameter Name: '{Name}', Value: '{Value.ObjectToString()}'");
                        }

                        return varOutput.ToString();
                    }
                }
            }
            else
            {
                varOutput.Append($"[{Value.ObjectToString()}]");
            }

            //Try decoding and output value

            //The value can be an array of bytes or a decoded object
            if (!(Value is byte[] valueBytes))
            {
                //Value is not a byte[], it is an already processed object, no need to decode
                return varOutput.ToString();
            }

            // Padding is stripped before decoding so that pad bytes never reach the decoded value.
            ParsingResults decodeResults = DataEncoding.GetDecodedValue(valueBytes.RemovePadding(PaddingByte, AlignValue), Encoding);
            if (decodeResults.IsError)
            {
                return $"ToString, Value decoding failed. {decodeResults}";
            }
            object decValue = decodeResults.Data;

            // Datetime formats are skipped here, so Format is applied to every other value before
            // printing.
            if (Format == null || !Format.StartsWith("datetime", StringComparison.InvariantCultureIgnoreCase))
            {
                ParsingResults formattingResult = DataFormatters.GetValueFromFormatted(decValue, Format);
                if (formattingResult.IsError)
                {
                    return $"ToString, Obtaining value from the formatted data failed. {formattingResult}";
                }
                decValue = formattingResult.Data;
            }
            varOutput.Append($" - '{decValue.ObjectToString()}'");

            return varOutput.ToString();
        }
        #endregion

        /// <summary>
        /// Defaults are ASCII encoding with right alignment, so padding is added on the left side
        /// unless the template says otherwise.
        /// </summary>
        public VariableItem()
        {
            Encoding = DataEncodingType.Ascii;
            AlignValue = Align.Right;
        }

        #region Parse and build methods

        /// <summary>
        /// Reads this field at offset, then decodes, unformats and checks it against the template
        /// before storing it, and returns the number of bytes consumed. Value and Size change only
        /// if every step succeeds; Source is already overwritten before decoding starts.
        /// </summary>
        public virtual ParsingResults ParseAndSet(byte[] data, int offset, LengthCounters lengths)
        {
            ParsingResults sizeResults = CalcRespVarSize(data, offset);
            if (sizeResults.IsError)
            {
                return sizeResults.PrependMessage("Calculating Variable size.");
            }
            int varSize = (int)sizeResults.Data;

            // varData and Source are taken as separate sub-arrays of the same bytes, so stripping
            // padding from varData cannot change Source.
            byte[] varData = data.SubArray(offset, varSize);

            //Update the source since the source is not always defined before calling the ParseAndSet
            Source = data.SubArray(offset, varSize);

            //GetDecodedValue parses the binary, decodes binary to a C# type and applies padding formatting
            ParsingResults decodeResults = DataEncoding.GetDecodedValue(varData.RemovePadding(PaddingByte, AlignValue), Encoding);
            if (decodeResults.IsError)
            {
                return decodeResults.PrependMessage("Decoding encoded Variable data.");
            }

            ParsingResults formattingResult = DataFormatters.GetValueFromFormatted(decodeResults.Data, Format);
            if (formattingResult.IsError)
            {
                return formattingResult.PrependMessage("Getting Variable value from the formatted data.");
            }
            object recValue = formattingResult.Data;

            //If a value is defined with a Parameter format (like "DE_ES_VALIDATION_SYSTEM_TIMEOUT" : 120) in the response template then assign the value parsed from the response
            //and use the parameter. The value parsed from the response must match the parameter value.
            if (recValue is Parameter respParam)
            {
                Name = respParam.Id;
                recValue = respParam.Value; //Override the parameter with the value from the template so that the parameter validation doesn't fail because
                //the variable value from the response is also a parameter
            }

            // varSize is passed so that a fixed template Size can also be checked against the
            // number of bytes actually consumed.
            ParsingResults valResults = ValidateValue(recValue, varSize);
            if (valResults.IsError)
            {
                return valResults.PrependMessage("Validating Variable value.");
            }

            Value = recValue;
            Size = varSize;

            // A successful parse returns the consumed byte count, which callers use to move the
            // offset forward.
            return ParsingResults.Complete(varSize);
        }

        /// <summary>
        /// Formats, encodes and pads a value for sending; after a successful call Value holds the
        /// final bytes ready to send, and the padded size is returned.
        /// </summary>
        public virtual ParsingResults BuildAndSet(object newValue)
        {
            //For the building, validate and replace the current value with the new one if new value is not null
            if (newValue == null && Value != null)
            {
                newValue = Value;
            }

            byte[] bytes;
            if (newValue != null)
            {
                if (newValue is Parameter newValueParameter)
                {
                    Name = newValueParameter.Id;
                    newValue = newValueParameter.Value;
                }

                ParsingResults formattedResults = DataFormatters.GetFormattedFromValue(newValue, Name, Format);
                if (formattedResults.IsError)
                {
                    return formattedResults.PrependMessage($"Formatting value Name: '{Name}', Format: '{Format}'.");
                }
                newValue = formattedResults.Data;

                ParsingResults encodedResults = DataEncoding.GetEncodedValue(newValue, Encoding);
                if (encodedResults.IsError)
                {
                    return encodedResults.PrependMessage($"Encoding value Name: '{Name}', Format: '{Encoding}'.");
                }
                bytes = (byte[])encodedResults.Data;
            }
            else
            {
                // With no value at all, an empty array is used, which still gets padded up to a
                // fixed Size.
                bytes = new byte[0];
            }

            ParsingResults valSizeResults = CalcCmdVarSize(bytes);
            if (valSizeResults.IsError)
            {
                return valSizeResults.PrependMessage("Building byte[] representation of the variable.");
            }
            int varSize = (int)valSizeResults.Data;


            // Padding goes to varSize, which never falls below the data length, so only missing
            // bytes are filled.
            ParsingResults addPadResults = DataFormatters.AddPadding(bytes, PaddingByte, AlignValue, varSize, Encoding);
            if (addPadResults.IsError)
            {
                return addPadResults.PrependMessage("Adding the variable padding.");
            }

            Value = (byte[])addPadResults.Data;
            return ParsingResults.Complete(varSize);
        }

        /// <summary>
        /// Size to send: MaxSize is a hard upper limit; a Size without MaxSize is fixed; a Size
        /// with MaxSize is a minimum. For example, Size 4 and MaxSize 8 with 6 data bytes gives 6,
        /// and with 2 data bytes gives 4.
        /// </summary>
        protected ParsingResults CalcCmdVarSize(byte[] data)
        {
            //Check lengths
            //If there is a maximum length specified, check if the value length exceeds the maximum
            if (MaxSize != null)
            {
                if (data.Length > MaxSize.Value)
                {
                    return ParsingResults.Invalid($"The data length '{data.Length}' exceeds the maximum allowed size of '{MaxSize.Value}'.");
                }
            }

            if (Size == null)
            {
                //No size specified, will use the data size
                return ParsingResults.Complete(data.Length);
            }

            if (MaxSize != null)
            {
                //The size is set and the max size is next, if the value size is less than size then use the size, otherwise the value size
                if (data.Length <= Size.Value) return ParsingResults.Complete(Size.Value);
                else return ParsingResults.Complete(data.Length);
            }

            //Fixed Size

            //If the value size is less then the size required then add padding, otherwise no need for padding
            if (data.Length > Size.Value)
            {
                return ParsingResults.Failed($"The data length '{data.Length}' exceeds the fixed size of '{Size.Value}'.");
            }
            else return ParsingResults.Complete(Size.Value);
        }

        /// <summary>
        /// Size to read: a fixed Size must fit in the remaining bytes, otherwise the result is
        /// Incomplete so the caller can wait for more data. Without a Size, the field runs up to
        /// the first stop sequence, or to the end of the data.
        /// </summary>
        protected ParsingResults CalcRespVarSize(byte[] data, int offset)
        {
            //For the parsing calculate the variable size
            if (Size != null)
            {
                //Calc the length based on the size provided and the remaining size
                if (Size > data.Length - offset)
                {
                    return ParsingResults.Incomplete($"Not enough source data to reconstruct the variable value. Data size: {data.Length} bytes, Offset: {offset}, Variable size: {Size} bytes.");
                } //Now the data size is greated or equal to the size
                else
                {
                    if (Size == 0)
                    {   //In the Variable the Size is specified as 0, the variable is empty
                        return ParsingResults.Complete(0);
                    }

                    //Size given, size check passed, use it to calculate the variable size
                    return ParsingResults.Complete(Size.Value);
                }
            }
            else
            {
                //No size, try to auto-calculate the size from the rest of the data

                int varSize = -1;
                //If there is a separator specified split the data by it and calculate the size from the size of the first item in the list
                if (StopBytes != null)
                {
                    // The first position where any stop sequence matches wins; the stop bytes
                    // themselves are not counted in the size. For example, offset 2 with a match
                    // at index 7 gives a size of 5.
                    for (int i = offset; i < data.Length; i++)
                    {
                        bool found = false;
                        foreach (byte[] sequence in StopBytes)
                        {
                            if (data.SequenceMatch(i, sequence))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (found)
                        {
                            varSize = i - offset;
                            break;
                        }
                    }
                }

                // When no stop sequence is found, or none is defined, the rest of the buffer is
                // taken.
                if (varSize == -1)
                {
                    varSize = data.Length - offset;
                }

                return ParsingResults.Complete(varSize);
            }
        }

        //After parsing and building re-check the input/output values with some formatting check
        protected ParsingResults ValidateValue(object respValue, int size)
        {
            //Size check with the data receveid and decoded
            if (Size != null)
            {
                //Check if received size is different to the size configured, it would be an invalid response.
                if (Size.Value != size)
                {
                    return ParsingResults.Failed($"Variable size mismatch, the size specified in the template is '{Size.Value}' and the size read from the response is '{size}'.");
                }
            }

            //Skip the value check if there is no value specified, the size check is enough
            //Most likely the value is for requests, not responses - so the validation will fail
            if (Value == null)
            {
                return ParsingResults.Complete();
            }

            //Type check
            Type configValueType = Value.GetType();
            Type respValueType;
            if (respValue == null)
            {
                //The received value is null
                if (Value is decimal || Value is int) //Values that can not be null
                {
                    return ParsingResults.Failed($"Variable value is null, but the receiving type '{configValueType.Name}' is not nullable.");
                }
                respValueType = configValueType; //Nullable types don't require formatting
            }
            else
            {
                //The received value is not null, compare the get the type
                respValueType = respValue.GetType();
            }

            if (configValueType != respValueType)
            {
                if (!(configValueType == typeof(decimal) && (respValueType == typeof(decimal) || respValueType == typeof(int))
                    || configValueType == typeof(int) && (respValueType == typeof(decimal) || respValueType == typeof(int))))
                {
                    return ParsingResults.Failed($"Variable value set in the template '{Value.ObjectToString()}' does not " +
                        $"match the value received in the response '{respValue.ObjectToString()}', " +
                        $"the types of the variable is different, template - '{Value.GetType().Name}', response - '{(respValue != null ? respValue.GetType().Name : "null")}'.");
                }
            }

            //Value check for each specific type
            if (Value is byte[] templateBytes)
            {
                if (respValue == null || !templateBytes.SequenceEqual((byte[])respValue))
                {
                    return ParsingResults.Failed($"Byte[] variable content doesn't match, the value set in the template '{Value.ObjectToString()}' does not " +
                        $"match the value received in the response '{respValue.ObjectToString()}'.");
                }
                else
                {
                    return ParsingResults.Complete();
                }
            }

            if (Value is string templateString)
            {
                if (templateString != (string)respValue)
                {
                    return ParsingResults.Failed($"String variable content doesn't match, the value set in the template '{Value.ObjectToString()}' does not " +
                        $"match the value received in the response '{respValue.ObjectToString()}'.");
                }
                else
                {
                    return ParsingResults.Complete();
                }
            }

            if (Value is decimal templateDecimal)
            {
                // Decimals are compared after rounding to 6 places, so differences below that
                // precision are ignored.
                if ((respValue is decimal respDecimal && decimal.Round(templateDecimal, 6) == decimal.Round(respDecimal, 6)) ||
                    (respValue is int respInt && decimal.Round(templateDecimal, 6) == decimal.Round(respInt, 6)))
                {
                    return ParsingResults.Complete();
                }
                else
                {
                    ParsingResults templateObjectRes = Value.ObjectToHexString();
                    ParsingResults resObjectRes = respValue.ObjectToHexString();

                    if (templateObjectRes.IsComplete && resObjectRes.IsComplete)
                    {
                        return ParsingResults.Failed($"Decimal variable content doesn't match, the value set in the template '{Value.ObjectToHexString().Data as string}' does not " +
                            $"match the value received in the response '{respValue.ObjectToHexString().Data as string}'.");
                    }
                    else
                    {
                        return ParsingResults.Failed("Decimal variable content doesn't match, the value set in the template does not " +
                            "match the value received in the response. Also failed to parse the values fo the output to the log.");
                    }
                }
            }

            if (Value is int templateInt)
            {
                if ((respValue is int respInt && templateInt == respInt) ||
                    (respValue is decimal respDecimal && templateInt == (int)respDecimal))
                {
                    return ParsingResults.Complete();
                }
                else
                {
                    ParsingResults templateObjectRes = Value.ObjectToHexString();
                    ParsingResults resObjectRes = respValue.ObjectToHexString();

                    if (templateObjectRes.IsComplete && resObjectRes.IsComplete)
                    {
                        return ParsingResults.Failed($"Integer variable content doesn't match, the value set in the template '{Value.ObjectToHexString().Data as string}' does not " +
                            $"match the value received in the response '{respValue.ObjectToHexString().Data as string}'.");
                    }
                    else
                    {
                        return ParsingResults.Failed("Integer variable content doesn't match, the value set in the template does not " +
                            "match the value received in the response. Also failed to parse the values fo the output to the log.");
                    }
                }
            }

            //Now it is not possible to put a value of another type in the config and in the response event since the current type of the value
            //was already updated to a new value with the new type of the object parsed

            return ParsingResults.Complete();
        }
        #endregion

        /// <summary>
        /// Deep copy, so that templates handed out for parsing or building never share arrays with
        /// each other.
        /// </summary>
        public virtual object Clone()
        {
            return new VariableItem()
            {
                Name = Name,
                Value = Value.CloneValue(),
                Encoding = Encoding,
                Format = Format,
                Size = Size,
                MaxSize = MaxSize,
                AlignValue = AlignValue,
                PaddingByte = PaddingByte,
                StopBytes = StopBytes?.Select(sequence => { return (byte[])sequence.Clone(); }).ToArray(),
                Source = Source != null ? (byte[])Source.Clone() : null
            };
        }
    }
}
