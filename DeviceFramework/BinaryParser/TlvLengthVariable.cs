namespace DeviceFramework.BinaryParser
{
    using System;
    using System.Linq;
    using System.Text;
    using DeviceFramework.Data;

    /// <summary>
    /// EMV-style TLV length: the short form is a single byte 0x00–0x7F; the long form is 0x8N
    /// followed by N big-endian bytes, where N is 1 to 4.
    /// </summary>
    public class TlvLengthVariable : VariableItem
    {
        #region Parse and build methods
        public override ParsingResults ParseAndSet(byte[] data, int offset, LengthCounters lengths)
        {
            //When bit 8 of octet 1 is 0, the length is specified by the bits of this octet
            //When bit 8 of octet 1 is 1, bits 7 to 1 determine the number of octets used for specifying the length L:
            int lengthValue;
            int lengthOfLength;
            if ((data[offset] & 0x80) == 0)
            {
                //When bit 8 of octet 1 is 0, the length is specified by the bits of this octet
                lengthValue = data[offset] & 0x7F;
                lengthOfLength = 1;
            }
            else
            {
                //When bit 8 of octet 1 is 1, bits 7 to 1 determine the number of octets used for specifying the length L:
                lengthOfLength = data[offset] & 0x7F;

                //When these bits are 0 the indefinite form of length is used, not supported at the moment, as it is not used by the EMV.
                if (lengthOfLength == 0)
                {
                    return ParsingResults.Failed("The specified TLV tag length is in the indefinite form the support for which is not implemented since it is not used in EMV.");
                }

                // More than four length bytes could not fit in an int, so larger lengths are
                // rejected.
                if (lengthOfLength > 4)
                {
                    return ParsingResults.Failed($"The TLV length parameter size exceeds permitted maximum size of 4 bytes, probably the data is invalid. Offset: {offset:N0}.");
                }

                //When these bits are not 0 they shall encode the number of subsequent octets in the length octets, as an unsigned binary integer
                lengthValue = 0;
                int lengthOctetNumber = lengthOfLength;
                // Builds the length big-endian; for example, 82 01 F4 gives 500. The loop stops
                // early if the buffer ends.
                for (int i = 1; lengthOctetNumber != 0 && offset + i < data.Length; i++, lengthOctetNumber--) //Octet 1 doesn't count in
                {
                    //The octets with greatest significance (the one with lower index) for the length are leftmost (right-to-left X|hdr|LLLLLLL|(optional length X octets)|value)
                    //before the bits 7 to 1 are being processed no cycling is needed before the first byte processed, the the significance cycling needs to be safe for other bytes
                    lengthValue = (lengthValue << 8) + data[offset + i];
                }
                if (lengthOctetNumber != 0)
                {
                    return ParsingResults.Incomplete("The data unexpectedly ended while reading for the TLV length parameter.");
                }

                //When the 8th bit is 1 there are an additional length bytes (LLLLLLL), so need to increment the length of the size parameter
                lengthOfLength++;
            }

            Source = new byte[lengthOfLength];
            Array.Copy(data, offset, Source, 0, lengthOfLength);

            ParsingResults valResults = ValidateValue(lengthValue, lengthOfLength);
            if (valResults.IsError)
            {
                return valResults.PrependMessage("Length Variable validation.");
            }

            Value = lengthValue;
            Size = lengthOfLength;
            return ParsingResults.Complete(lengthOfLength);
        }

        /// <summary>
        /// Encodes an int length as TLV length bytes; only an int is accepted, and null is
        /// rejected.
        /// </summary>
        public override ParsingResults BuildAndSet(object newValue)
        {
            //When the lengths of the value is less than 127 (0x7F), encode as a single byte
            //Otherwise, when the length of the value exceeds 127 (0x7F), then use the encoding described in the EMV specification:
            //set the first bit to 1 (OR with 128), the rest of the bits represent the number of the bytes used to define the length of the value:
            //For instance: Length is (255) 2 Bytes: 0x81 0xFF

            if (newValue == null)
            {
                return ParsingResults.Invalid("Invalid 'null' length for the TLV length parameter.");
            }

            if (!(newValue is int newIntValue))
            {
                return ParsingResults.Invalid($"Invalid type '{newValue.GetType().Name}' of the length parameter for TLV length, the type must be int.");
            }

            // The value 127 itself goes to the long form, 81 7F, which is still a valid encoding.
            if (newIntValue < 127)
            {
                Value = new byte[] { (byte)newIntValue };
                Size = 1;
            }
            else
            {
                ParsingResults bytesResults = DataConverters.IntToBytes(newIntValue, true);
                if (bytesResults.IsError)
                {
                    return bytesResults.PrependMessage("Building TVL Length Variable.");
                }

                byte[] intAsBytes = (byte[])bytesResults.Data;

                // The byte count from IntToBytes goes into the low bits of the leading byte, so
                // this relies on IntToBytes returning at most 127 bytes.
                byte[] extendedLength = new byte[] { (byte)(intAsBytes.Length | 0x80) };
                extendedLength = extendedLength.Concat(intAsBytes).ToArray();

                Value = extendedLength;
                Size = extendedLength.Length;
            }

            return ParsingResults.Complete((int)Size);
        }
        #endregion

        public override object Clone()
        {
            return new TlvLengthVariable()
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
