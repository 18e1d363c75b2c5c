/*
 * Represents one EMV or data tag and converts between two text forms: the colon-separated Ingenico
 * form, such as T9F02:06:h000000001000, and the canonical hex form of tag id, length and value.
 * Parse walks a canonical hex string and builds each tag through the (int, byte[]) constructor,
 * which picks the prefix with IsEMVTag and the value format from the static ASCII tag list.
 * ToString writes either form back out. NonEMVCompliantTagsAsString packs the listed data tags
 * into one DF7F tag whose length is BER encoded by ValueLengthBEREncoded. The two static lists are
 * filled once by the static constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RaldaRio
{
    public class EMVTag
    {
        /// <summary>
        /// Tag ids whose values are kept as text ('a' format) rather than hex digits. Lookups are
        /// exact string matches, so ids must be uppercase hex with no leading zeros, as produced by
        /// ToString("X").
        /// </summary>
        static List<string> _asciiFormatedTags;
        /// <summary>
        /// Data tag ids that NonEMVCompliantTagsAsString copies into the DF7F tag; every id here is
        /// also in the ASCII list.
        /// </summary>
        static List<string> _nonEMVCompliantTags;

        public enum Format
        {
            Canonical,
            Ingenico,
            /// <summary>
            /// An alias of Canonical, so ToString(Format.RBASend) takes the Canonical branch.
            /// </summary>
            RBASend = Canonical
        }

        /// <summary>
        /// Either 'T' (EMV tag) or 'D' (data tag); both constructors reject or avoid any other
        /// value.
        /// </summary>
        char _tagPrefix;
        string _tagId;
        int _valueLength;
        /// <summary>
        /// Either 'a' (_value is text) or 'h' (_value is pairs of hex digits).
        /// </summary>
        char _valueFormat;
        string _value;

        public bool IsEmv
        {
            get
            {
                if(_tagPrefix == 'T')
                {
                    return true;
                }
                return false;
            }
        }

        public string TagId
        {
            get
            {
                return _tagId;
            }
        }

        public int ValueLength
        {
            get
            {
                return _valueLength;
            }
        }

        /// <summary>
        /// Short-form BER for lengths under 128, long form otherwise; see ValueLengthBEREncoded.
        /// </summary>
        public string ValueLengthEncoded
        {
            get
            {
                return ValueLengthBEREncoded(_valueLength);
            }
        }

        public bool ValueFormatIsASCII
        {
            get
            {
                if(_valueFormat == 'a')
                {
                    return true;
                }
                return false;
            }
        }

        public string Value
        {
            get
            {
                return _value;
            }
        }

        /// <summary>
        /// Hex-format values are returned as stored. Text values become two hex digits per
        /// character, so "VISA" gives "56495341". A null or empty text value returns null, because
        /// tmp starts as null and the loop does not run.
        /// </summary>
        public string ValueAsHex
        {
            get
            {
                if(ValueFormatIsASCII)
                {
                    string tmp = null;
                    for(int i = 0; _value != null && i < _value.Length; i++)
                    {
                        tmp = tmp + ((byte)_value[i]).ToString("X2");
                    }
                    return tmp;
                }
                return _value;
            }
        }

        public byte[] ValueAsByteArray
        {
            get
            {
                // The ?? guards against the null that ValueAsHex returns for an empty value, so an
                // empty tag yields an empty array.
                string hexString = ValueAsHex ?? "";
                byte[] data = new byte[hexString.Length / 2];
                for(int i = 0, j = 0; i < data.Length; i++, j += 2)
                {
                    data[i] = Byte.Parse(hexString.Substring(j, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                return data;
            }
        }

        /// <summary>
        /// Runs once before first use of the class and fills both lookup lists.
        /// </summary>
        static EMVTag()
        {
            _asciiFormatedTags = new List<string>();
            _nonEMVCompliantTags = new List<string>();

            //EMV TAGS
            _asciiFormatedTags.Add("50");
            _asciiFormatedTags.Add("8A");
            _asciiFormatedTags.Add("99");
            _asciiFormatedTags.Add("5F20");
            _asciiFormatedTags.Add("5F2D");
            _asciiFormatedTags.Add("5F55");
            _asciiFormatedTags.Add("5F56");
            _asciiFormatedTags.Add("9F0B");
            _asciiFormatedTags.Add("9F12");
            _asciiFormatedTags.Add("9F1E");
            _asciiFormatedTags.Add("9F1F");
            _asciiFormatedTags.Add("9F20");

            //DATA TAGS
            _asciiFormatedTags.Add("1000");
            _asciiFormatedTags.Add("1001");
            _asciiFormatedTags.Add("1002");
            _asciiFormatedTags.Add("1003");
            _asciiFormatedTags.Add("1004");
            _asciiFormatedTags.Add("1005");
            _asciiFormatedTags.Add("1006");
            _asciiFormatedTags.Add("1007");
            _asciiFormatedTags.Add("1008");
            _asciiFormatedTags.Add("100E");
            _asciiFormatedTags.Add("100F");
            _asciiFormatedTags.Add("1010");
            _asciiFormatedTags.Add("1011");
            _asciiFormatedTags.Add("1012");
            _asciiFormatedTags.Add("1013");
            _asciiFormatedTags.Add("1014");
            _asciiFormatedTags.Add("1016");
            _asciiFormatedTags.Add("1017");
            _asciiFormatedTags.Add("1018");
            _asciiFormatedTags.Add("1019");
            _asciiFormatedTags.Add("101A");
            _asciiFormatedTags.Add("101B");
            _asciiFormatedTags.Add("101C");
            _asciiFormatedTags.Add("101D");
            _asciiFormatedTags.Add("101E");
            _asciiFormatedTags.Add("9000");
            _asciiFormatedTags.Add("9001");
            _asciiFormatedTags.Add("FF1D");
            _asciiFormatedTags.Add("FF1E");
            _asciiFormatedTags.Add("FF1F");
            _asciiFormatedTags.Add("FF20");
            _asciiFormatedTags.Add("FF21");

            _nonEMVCompliantTags.Add("1000");
            _nonEMVCompliantTags.Add("1001");
            _nonEMVCompliantTags.Add("1002");
            _nonEMVCompliantTags.Add("1003");
            _nonEMVCompliantTags.Add("1004");
            _nonEMVCompliantTags.Add("1005");
            _nonEMVCompliantTags.Add("1006");
            _nonEMVCompliantTags.Add("1007");
            _nonEMVCompliantTags.Add("1008");
            _nonEMVCompliantTags.Add("100E");
            _nonEMVCompliantTags.Add("100F");
            _nonEMVCompliantTags.Add("1010");
            _nonEMVCompliantTags.Add("1011");
            _nonEMVCompliantTags.Add("1012");
            _nonEMVCompliantTags.Add("1013");
            _nonEMVCompliantTags.Add("1014");
            _nonEMVCompliantTags.Add("1016");
            _nonEMVCompliantTags.Add("1017");
            _nonEMVCompliantTags.Add("1018");
            _nonEMVCompliantTags.Add("1019");
            _nonEMVCompliantTags.Add("101A");
            _nonEMVCompliantTags.Add("101B");
            _nonEMVCompliantTags.Add("101C");
            _nonEMVCompliantTags.Add("101D");
            _nonEMVCompliantTags.Add("101E");
            _nonEMVCompliantTags.Add("9000");
            _nonEMVCompliantTags.Add("9001");
        }

        /// <summary>
        /// Constructor which accepts an Ingenico formated EMV tag
        /// </summary>
        /// <param name="ingenicoFormatedTag">Ingenico formated EMV tag</param>
        public EMVTag(string ingenicoFormatedTag)
        {
            // A value that itself contains ':' produces more than three parts and is rejected as
            // malformed.
            string[] splitIngenico = ingenicoFormatedTag.Split(':');
            if(splitIngenico.Length != 3)
            {
                throw new ApplicationException("Malformed tag: '" + ingenicoFormatedTag + "'");
            }

            // An empty first part throws IndexOutOfRangeException here, before any
            // ApplicationException check can run.
            if(splitIngenico[0][0] == 'T' || splitIngenico[0][0] == 'D')
            {
                //EMV TAG or DATA TAG
                _tagPrefix = ingenicoFormatedTag[0];
            }
            else
            {
                throw new ApplicationException("Unknown tag type: '" + ingenicoFormatedTag + "'");
            }

            // The id is everything after the prefix letter, so "T9F02" stores "9F02".
            _tagId = splitIngenico[0].Substring(1);

            // The length field is read as hex, so "06" gives 6 and "1A" gives 26. It is stored as
            // given.
            if(Int32.TryParse(splitIngenico[1], System.Globalization.NumberStyles.AllowHexSpecifier, null, out _valueLength) == false)
            {
                throw new ApplicationException("Invalid length specifier: '" + ingenicoFormatedTag + "'");
            }

            // The first character of the third part gives the format and the rest is the value. An
            // empty third part throws IndexOutOfRangeException.
            if(splitIngenico[2][0] == 'a' || splitIngenico[2][0] == 'h')
            {
                _valueFormat = splitIngenico[2][0];
            }
            else
            {
                throw new ApplicationException("Unknown tag value format: '" + ingenicoFormatedTag + "'");
            }

            _value = splitIngenico[2].Substring(1, splitIngenico[2].Length - 1);

            if(_valueFormat == 'h') // [0-F]{2}[0-F]{2}... hex value
            {
                // Integer division makes this fail only for an odd count of hex digits, e.g.
                // "h123".
                if(((Value.Length / 2) * 2) != Value.Length)
                {
                    throw new ApplicationException("Invalid value length for specified value format: '" + ingenicoFormatedTag + "'");
                }
            }
        }

        /// <summary>
        /// Constructor which accepts a tag value
        /// </summary>
        public EMVTag(int tagId, byte[] tagData)
        {
            // The prefix comes from the numeric id alone. Ids that IsEMVTag accepts, such as
            // 0x9F02, become 'T'; ids such as 0x1000 become 'D'.
            _tagPrefix = (IsEMVTag(tagId)) ? 'T' : 'D';

            // Uppercase hex without padding, which matches the form the static lists use.
            _tagId = tagId.ToString("X");

            _valueLength = tagData.Length;

            // For ASCII tags each byte becomes one char with the same code (0 to 255). Empty
            // tagData leaves _value null, so ValueAsHex is null too.
            if (_asciiFormatedTags.Contains(_tagId))
            {
                _valueFormat = 'a';
                foreach(byte data in tagData)
                {
                    _value = _value + (char)data;
                }
            }
            else
            {
                _valueFormat = 'h';
                foreach (byte data in tagData)
                {
                    _value = _value + data.ToString("X2");
                }
            }
        }

        /// <summary>
        /// Converts the tag to canonical format
        /// </summary>
        /// <returns>Canonical formated EMV tag</returns>
        public override string ToString()
        {
            return ToString(Format.Canonical);
        }

        /// <summary>
        /// Converts the tag to desired format
        /// </summary>
        /// <param name="format">Canonical or Ingenico</param>
        /// <returns>String containing tag data</returns>
        public string ToString(Format format)
        {
            switch (format)
            {
                case Format.Canonical:
                    // For example, tag 9F02 with six bytes gives "9F0206" followed by twelve hex
                    // digits. The length is always written as at least two hex digits, not BER
                    // encoded.
                    return _tagId + _valueLength.ToString("X2") + ValueAsHex;
                case Format.Ingenico:
                    // Rebuilds the Ingenico form from the stored parts, e.g.
                    // "T9F02:06:h000000001000", with the length again as two or more hex digits.
                    return _tagPrefix + _tagId + ":" + _valueLength.ToString("X2") + ":" + _valueFormat + _value;
            }

            // Reached only for enum values outside Canonical and Ingenico, such as a cast integer.
            throw new ApplicationException(string.Format("Invalid format specifier '{0}'.", format)); 
        }

        /// <summary>
        /// Determines if a tag is an EMV Tag or a Data Tag based on the tag identifier
        /// </summary>
        /// <param name="tagId">EMV Tag identifier</param>
        /// <returns>TRUE if an EMV Tag, FALSE otherwise</returns>
        public static bool IsEMVTag(int tagId)
        {
            //determine tag length
            int tLen = 4;
            // Finds how many bytes the id uses by testing its high bytes. 0x9F02 gives 2 and
            // 0x5F2D gives 2; 0x50 gives 1.
            if ((tagId & 0xFF000000) == 0)
            {
                tLen--;
                if ((tagId & 0xFF0000) == 0)
                {
                    tLen--;
                    if ((tagId & 0xFF00) == 0)
                    {
                        tLen--;
                    }
                }
            }

            switch (tLen)
            {
                //NO 0x1F PREFIX, LEN = 1
                case 1:
                    // A one-byte id is accepted unless its low five bits are all set. 0x9F has
                    // 0x1F there, so it is rejected and needs more bytes.
                    if ((tagId & 0x1F) < 0x1F)
                    {
                        return true;
                    }
                    break;
                //0x1FXX PREFIX, LEN = 2
                case 2:
                    // Two-byte ids need every bit of 0x1F set in the first byte. The second byte
                    // must have bit 7 clear and a nonzero low part. For 0x9F02, 0x9F02 & 0x1F00 =
                    // 0x1F00, 0x9F02 & 0x80 = 0, and 0x9F02 & 0x7F = 2, so it is accepted.
                    if (((tagId & 0x1F00) >= 0x1F00) &&
                        ((tagId & 0x80) == 0) &&
                        ((tagId & 0x7F) > 0))
                    {
                        return true;
                    }
                    break;
                //0x1FXXXX PREFIX, LEN = 3
                case 3:
                    // Three-byte ids need the 0x1F bits in the first byte, a middle byte with bit
                    // 7 set and a nonzero low part, and a last byte with bit 7 clear.
                    if (((tagId & 0x1F0000) == 0x1F0000) &&
                        ((tagId & 0x8000) > 0) &&
                        ((tagId & 0x7F00) > 0) &&
                        ((tagId & 0x80) == 0))
                    {
                        return true;
                    }
                    break;
                //0x1FXXXXXX PREFIX, LEN = 4
                case 4:
                    // Four-byte ids follow the same pattern: both middle bytes have bit 7 set and
                    // the last byte has bit 7 clear.
                    if (((tagId & 0x1F000000) == 0x1F000000) &&
                        ((tagId & 0x800000) > 0) &&
                        ((tagId & 0x7F0000) > 0) &&
                        ((tagId & 0x8000) > 0) &&
                        ((tagId & 0x80) == 0))
                    {
                        return true;
                    }
                    break;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Converts a string of HEX character pairs into a byte array
        /// </summary>
        /// <param name="hexString">String of HEX character pairs</param>
        /// <returns>Byte array of values</returns>
        public static byte[] HexStringToByteArray(string hexString)
        {
            // Odd-length input returns null rather than throwing. Non-hex digit pairs make
            // Byte.Parse throw.
            int byteArrayLen = hexString.Length / 2;
            if ((byteArrayLen * 2) != hexString.Length)
            {
                return null;
            }

            byte[] data = new byte[hexString.Length / 2];
            if (data.Length == 0)
            {
                return data;
            }

            for (int i = 0, j = 0; i < byteArrayLen; i++, j += 2)
            {
                data[i] = Byte.Parse(hexString.Substring(j, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return data;
        }

        /// <summary>
        /// Parses an EMV Tag string into a list of EMV Tag objects
        /// </summary>
        /// <param name="emvTags">String of EMV Tags</param>
        /// <returns>List of EMV Tag objects</returns>
        public static List<EMVTag> Parse(string emvTags)
        {
            List<EMVTag> tags = new List<EMVTag>();

            // Null, empty or whitespace input gives an empty list, not an exception.
            if (String.IsNullOrWhiteSpace(emvTags))
            {
                return tags;
            }

            int tagId = 0;
            for (int i = 0; i < emvTags.Length;)
            {
                //determine tag id
                bool tagIdValid = false;
                string strTmp = null;
                int tagIdLength = 2;
                // Grows the id two hex digits at a time until IsEMVTag accepts it. For "9F0206…",
                // "9F" is rejected and "9F02" is accepted. Every tag built here therefore passes
                // IsEMVTag and gets the 'T' prefix. If no prefix ever passes, Substring eventually
                // runs past the end and throws.
                while (tagIdValid == false)
                {
                    strTmp = emvTags.Substring(i, tagIdLength);
                    tagId = Int32.Parse(strTmp, System.Globalization.NumberStyles.AllowHexSpecifier);
                    if (EMVTag.IsEMVTag(tagId))
                    {
                        tagIdValid = true;
                    }
                    else
                    {
                        tagIdLength += 2;
                    }
                }

                i += tagIdLength;

                //determine data length
                string strLen = emvTags.Substring(i, 2);
                i += 2;

                // Converts the byte count into a count of hex characters, so "06" means twelve
                // characters of data.
                int dataLen = 2 * Int32.Parse(strLen, System.Globalization.NumberStyles.AllowHexSpecifier);

                //determine tag hex data
                string dataStr = emvTags.Substring(i, dataLen);
                byte[] data = new byte[dataLen / 2];
                for (int j = 0, k = 0; j < dataStr.Length; j += 2, k++)
                {
                    data[k] = Byte.Parse(dataStr.Substring(j, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }

                //add tag
                tags.Add(new EMVTag(tagId, data));

                // Moves past the value so the next pass starts at the next tag id.
                i += dataLen;
            }

            return tags;
        }

        //Special case method to convert non-EMV compliant data tags into a single DF7F tag
        //for handling BIN Range IDs via the RBA
        public static string NonEMVCompliantTagsAsString(List<EMVTag> tagList)
        {
            string emvTags = "";
            bool firstPass = true;
            
            // Only 'D' tags whose id is in the non-compliant list are copied. Tags from Parse are
            // all 'T' and are skipped.
            foreach (EMVTag emvTag in tagList)
            {
                if (emvTag.IsEmv == false)
                {
                    if (_nonEMVCompliantTags.Contains(emvTag.TagId))
                    {
                        // Puts the pipe separator before every entry except the first.
                        if (firstPass)
                        {
                            firstPass = false;
                        } 
                        else 
                        {
                            emvTags += Constants.PIPE_HEXSTRING;    
                        }
                        
                        // The id is written as the hex of its characters, so "1000" becomes
                        // "31303030".
                        foreach (byte tag in Encoding.UTF8.GetBytes(emvTag.TagId))
                        {
                            emvTags += tag.ToString("X2");
                        }
                        emvTags += Constants.EQUALS_HEXSTRING;
                        // ASCII values give one hex pair per character. Hex-format values are
                        // written as the hex of their digit characters, so "h0A" becomes "3041".
                        if (emvTag.ValueFormatIsASCII)
                        {
                            emvTags += emvTag.ValueAsHex;
                        }
                        else
                        {
                            foreach (byte data in Encoding.UTF8.GetBytes(emvTag.Value))
                            {
                                emvTags += data.ToString("X2");
                            }
                        }
                    }

                }
            }
            // The length is the number of byte pairs in the body. With no matching tags the result
            // is "DF7F00".
            emvTags = "DF7F" + ValueLengthBEREncoded(emvTags.Length / 2) + emvTags;
            return emvTags;
        }

        /// <summary>
        /// Encodes a byte count as BER length octets in hex. Below 128 it is one byte, so 5 gives
        /// "05" and 127 gives "7F". Otherwise the first byte is 0x80 plus the number of length
        /// bytes that follow, big-endian.
        /// </summary>
        private static string ValueLengthBEREncoded(int length)
        {
            if (length < 128)
            {
                return length.ToString("X2");
            }

            string berEncodedLength = "";
            int remainder = length;
            int beyondALLRNum = 0;
            int nextByteHasData = 0;

            // Each pass moves the lowest byte of the remainder to the front of the result. Once
            // the remainder fits in one byte, it is written (unless it is zero) with the count
            // prefix and the loop ends.
            do
            {
                // Tracing 300: the first pass writes 0x2C (300 % 256) and leaves a remainder of 1.
                // The count becomes 2 with 0x80 set, and the result is "82012C". Tracing 200: the
                // remainder becomes 0, so the result is "81C8".
                beyondALLRNum += 1;
                nextByteHasData = remainder % 256;
                berEncodedLength = nextByteHasData.ToString("X2") + berEncodedLength;
                remainder = remainder / 256;

                if (remainder == 0)
                {
                    berEncodedLength = (beyondALLRNum | 128).ToString("X2") + berEncodedLength;
                }
                else if (remainder < 256)
                {
                    // The remaining byte is written here and counted, which ends the loop. For
                    // 70000 (0x11170), the passes write 0x70 and then 0x11, leaving 1, so the
                    // result is "83011170".
                    beyondALLRNum += 1;
                    beyondALLRNum = beyondALLRNum | 128;
                    berEncodedLength = beyondALLRNum.ToString("X2") + remainder.ToString("X2") + berEncodedLength;
                }
            } while (remainder > 255);

            return berEncodedLength;
        }
    }
}
