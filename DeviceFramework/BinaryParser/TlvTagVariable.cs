namespace DeviceFramework.BinaryParser
{
    using System;
    using System.Linq;
    using System.Text;
    using DeviceFramework.Data;

    /// <summary>
    /// EMV-style TLV tag: the bytes are kept as an uppercase hex string Value, for example 9F 02
    /// becomes "9F02".
    /// </summary>
    public class TlvTagVariable : VariableItem
    {
        public TlvTagVariable()
        {
            this.Encoding = DataEncodingType.IntegerBigEnd;
        }

        #region Parse and build methods
        public override ParsingResults ParseAndSet(byte[] data, int offset, LengthCounters lengths)
        {
            //Read the tag, tags remove MSB each time it is set for the next byte
            byte[] tag = new byte[] { data[offset] };
            //If (octet 1) bits 5..1 are not all equal to 1, P1 is only 1 octet long (see figure 4 of EMV specification)
            if ((data[offset] & 0x1F) == 31) //ANDing with 0x1F preserves bits 5..1
            {
                bool tagCompleted = false;
                //While bit 8 is not registered 0 (i.e. at least bit 8 is a 1)
                for (int i = 1; offset + i < data.Length; i++)
                {
                    // At i == 4 the tag already has four bytes without a final byte, so a fifth
                    // would be needed, and that is rejected.
                    if (i == 4) //Max tag size of 4 bytes
                    {
                        return ParsingResults.Failed("The TLV tag length exceeds the allowed length of 4 bytes, probably the data is invalid.");
                    }

                    byte tagValue = data[offset + i];
                    tag = tag.Concat(new byte[] { tagValue }).ToArray();
                    if ((tagValue & 0x80) == 0) //Bit 8 - 0 - the last bit of the tag reached
                    {
                        tagCompleted = true;
                        break;
                    }
                }

                // Incomplete, so a tag split across reads can be retried once more data arrives.
                if (!tagCompleted)
                {
                    return ParsingResults.Incomplete("Was unable to calculate the TLV tag size, the data unexpectedly ended before reading the entire tag.");
                }
            }
            else
            {
                //Single byte tag, already read
            }

            Source = new byte[tag.Length];
            Array.Copy(tag, 0, Source, 0, tag.Length);

            string tagString = BitConverter.ToString(tag).Replace("-", "");

            //Size is embedded in the Tag
            ParsingResults valResults = ValidateValue(tagString, tagString.Length);
            if (valResults.IsError)
            {
                return valResults.PrependMessage("Tag Variable validation.");
            }

            Value = tagString;
            Size = tag.Length;
            return ParsingResults.Complete(tag.Length);
        }
        #endregion

        public override object Clone()
        {
            return new TlvTagVariable()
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
