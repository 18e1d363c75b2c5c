/*
 * Builds byte arrays for a family of "D"-named commands, sends them, and turns some replies back
 * into request objects. Each FormatDxx method starts from a three-character ASCII name, sometimes
 * followed by a two-byte big-endian length. It then resizes the array to the payload size it
 * expects and fills it in order with the conversion helpers, each of which returns the next write
 * position. The matching Send_ method passes that array to Send_Data_Then_Handle_Error, which
 * sends it through mbase, checks the two-character reply code and stores the error text in dll.
 * Those objects come from shared, so setupParms must run before any send. The Parse methods walk a
 * position through a reply with the segment readers, which always advance by the field width so
 * later offsets stay fixed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Linq;




namespace GalreRo
{
    /// <summary>
    /// The Format and Parse methods read and write no fields, so they can be called and their
    /// output inspected before setupParms. Every Send_ method goes through shared.
    /// </summary>
    public class DCommands
    {
        /// <summary>
        /// These are the ASCII file, group and record separator codes (28, 29, 30). FormatD30 and
        /// FormatD32 place FS between fields. FormatD26 writes the values 0x1D and 0x1C as
        /// literals, so it does not follow changes to these constants.
        /// </summary>
        public const byte FS = 28;
        public const byte GS = 29;
        public const byte RS = 30;

        /// <summary>
        /// This is null until setupParms stores the caller's SharedUnits. The properties below read
        /// sph, mbase, mglobals and dll from it on every access, so replacing it through setupParms
        /// takes effect on the next send.
        /// </summary>
        FenviLin.SharedUnits shared;

        #region "BYTE ARRAY BUILDING UTILS"
        /// <summary>
        /// Utility function that takes
        /// the first three characters of
        /// the command name
        /// </summary>
        private byte[] CreateHeader(String command)
        {
            // create a command with a zero length data block
            byte[] header = new byte[3];
            // The command needs at least three characters or the indexing throws. Extra characters
            // are ignored, and each char keeps only its low byte, so "D13" gives 0x44 0x31 0x33.
            char[] commandchr = command.ToCharArray();
            header[0] = (byte)commandchr[0];
            header[1] = (byte)commandchr[1];
            header[2] = (byte)commandchr[2];

            return header;
        }

        /// <summary>
        /// Utility function that includes
        /// the data block length
        /// </summary>
        private byte[] CreateHeaderWithLength(String command, int datalength)
        {
            // create a command packet with a specified length
            byte[] header = new byte[5];
            // The same three name bytes as CreateHeader come first. Indexes 3 and 4 then carry the
            // data length.
            char[] commandchr = command.ToCharArray();
            header[0] = (byte)commandchr[0];
            header[1] = (byte)commandchr[1];
            header[2] = (byte)commandchr[2];

            // The length goes out big-endian, high byte first at index 3. For 402 (0x0192),
            // header[3] is 0x01 and header[4] is 0x92. Only the low 16 bits are kept, so the field
            // covers 0 to 65535.
            int lo = datalength & 0xFF;
            int hi = (datalength & 0xFF00) >> 8;
            byte blo = (byte)lo;
            byte bhi = (byte)hi;
            header[3] = bhi;
            header[4] = (byte)blo;

            return header;
        }

        /// <summary>
        /// Utility function that modifies
        /// the length on an existong header
        /// after we count the bytes we added
        /// to the array
        /// </summary>
        private void UpdateHeaderLength(byte[] DataToSend, int datalength)
        {
            // This overwrites indexes 3 and 4 in the same big-endian order as
            // CreateHeaderWithLength, so the array must already start with such a 5-byte header.
            // FormatD11 calls it last, once the final array size is known.
            int lo = datalength & 0xFF;
            int hi = (datalength & 0xFF00) >> 8;
            byte blo = (byte)lo;
            byte bhi = (byte)hi;
            DataToSend[3] = bhi;
            DataToSend[4] = (byte)blo;
        }

        /// <summary>
        /// Append an Ascii string preceded
        /// by a 3-digit length, zero padded
        /// (string 'Bob' becomes "003BOB..."
        /// </summary>
        public int AppendAsciiString_PrefixWithAsciiLength(String str, byte[] DataToSend, int start)
        {
            // insert the length 
            char[] lengthchr = str.Length.ToString("000").ToCharArray();
            // The prefix is the character count and covers 0 to 999. For "ABC" the bytes are
            // '0','0','3','A','B','C', and the returned index is start + 6, ready for the next
            // append. The caller must already have sized DataToSend for 3 + str.Length bytes from
            // start.
            DataToSend[start++] = (byte)lengthchr[0];
            DataToSend[start++] = (byte)lengthchr[1];
            DataToSend[start++] = (byte)lengthchr[2];

            // insert the string
            char[] schr = str.ToCharArray();
            for (int ii = 0; ii < str.Length; ii++)
            {
                DataToSend[start++] = (byte)schr[ii];
            }

            return start;
        }

        /// <summary>
        /// Same as previous except
        /// requires changing "Hex Character"
        /// '48' to a single byte representing 'H'
        /// </summary>
        public int AppendHexString_PrefixWithAsciiLength(String str, byte[] DataToSend, int start)
        {
            // insert the length
            char[] lengthchr = (str.Length / 2).ToString("000").ToCharArray();
            // Here the prefix is the number of bytes produced, which is half the hex text length,
            // so 16 hex digits give "008". An odd-length string throws in Substring when the loop
            // reaches its last, incomplete pair.
            DataToSend[start++] = (byte)lengthchr[0];
            DataToSend[start++] = (byte)lengthchr[1];
            DataToSend[start++] = (byte)lengthchr[2];

            // the only difference between this function
            // and the one above is that we have to convert
            // each hex character pair into a single ASCII char
            for (int ii = 0; ii < str.Length; ii += 2)
            {
                string single_hex_byte = str.Substring(ii, 2);
                // Each pair is parsed as base 16, so "9F" becomes 159 and is stored as byte 0x9F.
                // A pair with a non-hex character throws FormatException. Convert.ToChar followed
                // by the byte cast gives back the same 0 to 255 value.
                DataToSend[start++] = (byte)Convert.ToChar(Int32.Parse(single_hex_byte, System.Globalization.NumberStyles.AllowHexSpecifier));
            }

            return start;
        }

        /// <summary>
        /// Same as previous except
        /// no zero padded length up front.
        /// </summary>
        public int AppendHexString_PrefixWithNoAsciiLength(String str, byte[] DataToSend, int start)
        {
            // This writes hex.Length / 2 bytes with no prefix. FormatD11 uses it for the checksum
            // after growing the array by exactly that many bytes.
            for (int ii = 0; ii < str.Length; ii += 2)
            {
                string single_hex_byte = str.Substring(ii, 2);
                DataToSend[start++] = (byte)Convert.ToChar(Int32.Parse(single_hex_byte, System.Globalization.NumberStyles.AllowHexSpecifier));
            }

            return start;
        }

        /// <summary>
        ///  not required
        ///  functions can just build
        ///  a byte array with simple
        ///  array insert calls.
        /// </summary>
        public int MergeByteArrays(byte[] receiver, int startat, byte[] giver)
        {
            // The receiver must already have giver.Length free slots from startat, which is why
            // every Format method resizes its array before merging. Too little room throws
            // IndexOutOfRangeException partway through, after some bytes were already written. The
            // return value is the next write position.
            for (int ii = 0; ii < giver.Length; ii++)
            {
                receiver[startat + ii] = giver[ii];
            }

            return startat + giver.Length;
        }

        /// <summary>
        /// This writes one byte and returns the next position. FormatD26, FormatD30 and FormatD32
        /// use it for single separator bytes.
        /// </summary>
        public int MergeByte(byte[] receiver, int startat, byte giver)
        {
            receiver[startat] = giver;
            return startat + 1;
        }

        /// <summary>
        /// This is little-endian, with the low byte first. For example, 26 gives 0x1A 0x00. This is
        /// the opposite order from the header length bytes.
        /// </summary>
        public byte[] short2ByteArray(short x)
        {
            byte[] retval = new byte[2];

            // A negative value keeps its two's-complement bits, so -2 gives 0xFE 0xFF. FormatD14,
            // FormatD22 and FormatD23 write their binary short fields this way.
            int lo = x & 0xFF;
            int hi = (x & 0xFF00) >> 8;
            byte blo = (byte)lo;
            byte bhi = (byte)hi;
            retval[0] = (byte)blo;
            retval[1] = (byte)bhi;

            return retval;

        }
        /// <summary>
        /// This returns 0 when fewer than two bytes remain after start, so a short reply reads as
        /// zero instead of throwing. BitConverter uses machine byte order, which is little-endian
        /// on the usual .NET targets and matches short2ByteArray.
        /// </summary>
        public short ByteArray2short(byte[] ba, int start)
        {
            byte[] temp = new byte[2];
            short retval = 0;
            if (ba.Length > (start + 1))
            {
                temp[0] = ba[start + 0];
                temp[1] = ba[start + 1];
                // The bytes 0x1A 0x00 read back as 26, which undoes short2ByteArray.
                retval = (BitConverter.ToInt16(temp, 0));
            }
            return retval;
        }
        /// <summary>
        /// This is little-endian, with the low byte first. For example, 0x01020304 gives 04 03 02
        /// 01. Negative values keep their two's-complement bits inside the unchecked block.
        /// </summary>
        public byte[] int2ByteArray(int x)
        {
            byte[] retval = new byte[4];

            unchecked
            {
                // upper holds bits 16 to 31 and lower holds bits 0 to 15. The uint mask makes the
                // operation run on long, so for -1 upper becomes 0xFFFF and all four output bytes
                // are 0xFF.
                UInt32 upper = (UInt32)((x & 0xFFFF0000) >> 16);
                UInt32 lower = (UInt32)(x & 0x0000FFFF);

                byte bupper_hi = (byte)((upper & 0xFF00) >> 8);
                byte bupper_lo = (byte)(upper & 0x00FF);
                byte blower_hi = (byte)((lower & 0xFF00) >> 8);
                byte blower_lo = (byte)(lower & 0x00FF);

                // The low half comes first, with the low byte first in each half, so 258
                // (0x00000102) is written as 02 01 00 00.
                retval[0] = blower_lo;
                retval[1] = blower_hi;
                retval[2] = bupper_lo;
                retval[3] = bupper_hi;
            }
            return retval;
        }

        /// <summary>
        /// This returns 0 unless at least four bytes remain after start.
        /// </summary>
        public int ByteArray2int(byte[] ba, int start)
        {
            byte[] temp = new byte[4];
            int retval = 0;
            if (ba.Length > (start + 3))
            {
                temp[0] = ba[start + 0];
                temp[1] = ba[start + 1];
                temp[2] = ba[start + 2];
                temp[3] = ba[start + 3];
                // The bytes 88 13 00 00 read back as 5000, matching what int2ByteArray writes.
                retval = (BitConverter.ToInt32(temp, 0));
            }
            return retval;
        }

        /// <summary>
        /// The amount is sent as hundredths with the decimal point dropped. For example, 12.34
        /// gives "1234". Float rounding can lose a cent, since 0.29f * 100 truncates to 28. Values
        /// above about 21 million overflow int.
        /// </summary>
        public string Imply2DecimalPlacess(float f)
        {
            // The cast truncates toward zero, so -1.239 gives "-123" and 0.05 gives "5" with no
            // leading zeros.
            return ((int)(f * 100)).ToString();
        }

        /// <summary>
        /// Truncates to hundredths, as in 12.345 giving "1234". The "000" format pads to at least
        /// three digits, so 0.05 gives "005". The float overload has no padding.
        /// </summary>
        public string Imply2DecimalPlacess(decimal d)
        {
            // The decimal product is exact, so 0.29 gives "029" with no lost cent. Values above
            // int.MaxValue / 100, about 21.4 million, make the cast throw OverflowException. A
            // negative value keeps its sign, as in -0.05 giving "-005".
            return ((int)(d * 100)).ToString("000");
        }

        /// <summary>
        /// Each char is cut to its low byte, so only ASCII or Latin-1 text comes through unchanged.
        /// A null string throws.
        /// </summary>
        public byte[] AsciiStr2ByteArray(String s)
        {
            byte[] retval = new byte[s.Length];
            char[] chrs = s.ToCharArray();
            for (int i = 0; i < s.Length; i++)
            {
                // For example, U+00E9 gives 0xE9, while U+20AC comes out as 0xAC.
                retval[i] = (byte)chrs[i];
            }
            return retval;
        }

        /// <summary>
        /// The output is always exactly length bytes. Text longer than length is cut, and shorter
        /// text is padded with 0x00. Null becomes all zeros. Trailing whitespace is dropped first,
        /// so it is never sent.
        /// </summary>
        public byte[] AsciiStr2ByteArray_ZeroPadRight(String s, int length)
        {

            if (null == s)
                s = "";

            // ignore padding on anything with this
            s = s.TrimEnd();

            byte[] retval = new byte[length];
            for (int i = 0; i < length; i++)
            {
                retval[i] = 0;
            }
            char[] chrs = s.ToCharArray();
            // The copy stops at the smaller of length and the trimmed text length. "AB " with
            // length 4 gives 0x41 0x42 0x00 0x00, and "ABCDEF" with length 4 gives the bytes of
            // "ABCD".
            for (int i = 0; i < length; i++)
            {
                if (i < s.Length)
                {
                    retval[i] = (byte)chrs[i];
                }
            }
            return retval;
        }

        /// <summary>
        /// With length 0, the array is sized from the hex text. A length shorter than hex.Length /
        /// 2 throws when writing. A longer one leaves trailing zero bytes.
        /// </summary>
        public byte[] HexStr2ByteArray(String hex, int length = 0)
        {
            byte[] ba;
            // For example, "0A1B" with length 0 gives 0x0A 0x1B, and with length 4 it gives 0x0A
            // 0x1B 0x00 0x00.
            if (0 == length)
            {
                ba = new byte[hex.Length / 2];
            }
            else
            {
                ba = new byte[length];
            }
            for (int i = 0; i < ba.Length; i++)
            {
                ba[i] = 0;
            }
            int j = 0;
            for (int i = 0; i < hex.Length; i += 2)
            {
                // An odd-length hex string throws here when the last pair would run past the end
                // of the text.
                String single_hex_byte = hex.Substring(i, 2);

                // a blank pair is treated as zero
                if (string.IsNullOrWhiteSpace(single_hex_byte))
                    single_hex_byte = "0";

                ba[j++] = (byte)Convert.ToChar(Int32.Parse(single_hex_byte, System.Globalization.NumberStyles.AllowHexSpecifier));
            }
            return ba;
        }

        /// <summary>
        /// The result is left-padded with '0' characters, so "5" with length 6 gives "000005".
        /// Input longer than length throws, because the array is too small for the unpadded string.
        /// </summary>
        public byte[] AsciiStr2ByteArray_PadLeftAsciiZero(String s, int length)
        {
            byte[] retval = new byte[length];
            // For example, "1234" with length 6 becomes the bytes '0','0','1','2','3','4'.
            String strpadded = s.PadLeft(length, '0');
            char[] chrs = strpadded.ToCharArray();
            for (int i = 0; i < strpadded.Length; i++)
            {
                retval[i] = (byte)chrs[i];
            }
            return retval;
        }

        /// <summary>
        /// This maps a reply like "D25..." to 25. It returns -1 unless byte 0 is 'D' and bytes 1
        /// and 2 are both ASCII digits.
        /// </summary>
        public int ByteArray2DCommandNumber(byte[] ba)
        {
            int command = -1;
            if (ba.Length > 2)
            {
                if (0x44 == ba[0])
                {
                    {
                        // The range 0x30 to 0x39 is ASCII '0' to '9'. A reply such as "DX5" fails
                        // this test and the result stays -1.
                        if (ba[1] > 0x2F && ba[1] < 0x3A && ba[2] > 0x2F && ba[2] < 0x3A)
                        {
                            command = (ba[1] - 0x30) * 10 + (ba[2] - 0x30);
                        }
                    }
                }
            }
            return command;
        }

        public string Byte2HexString(byte b)
        {
            // This gives two uppercase hex digits, so 10 becomes "0A".
            string mem = b.ToString("X2");
            return mem;
        }

        public string ByteArrayAsString(byte[] ba)
        {
            string mem = "";
            // Each byte is wrapped in angle brackets, as in "<0A><FF>". An empty array gives "",
            // and a null array throws at the Length check. DumpHexStr writes the same form to
            // debug output.
            if (ba.Length > 0)
            {
                foreach (byte b in ba)
                {
                    mem += "<" + Byte2HexString(b) + ">";
                }
            }
            return mem;
        }

        /// <summary>
        /// This reads len bytes as uppercase hex pairs. It returns start + len even when the bytes
        /// were not there and result is empty, so later fields stay at fixed offsets. The check is
        /// strict, so a field ending exactly at the array end is also skipped.
        /// </summary>
        public int ByteArraySegment2Hex(byte[] ba, int start, int len, out string result)
        {
            result = "";
            // For example, in a 10-byte array, start 3 with len 2 reads bytes 3 and 4 and returns
            // 5. Start 8 with len 2 gives "" because 10 is not greater than 10, yet it still
            // returns 10.
            if (ba.Length > (start + len))
            {
                for (int i = start; i < (start + len); i++)
                {
                    result += Byte2HexString(ba[i]);
                }
            }

            return start + len;
        }

        /// <summary>
        /// This keeps only printable ASCII (0x20 to 0x7E) and drops other bytes. The NUL padding
        /// added by AsciiStr2ByteArray_ZeroPadRight is therefore removed. Like the hex variant, it
        /// always advances by len, and it yields "" when the segment reaches the array end.
        /// </summary>
        public int ByteArraySegment2Ascii(byte[] ba, int start, int len, out string result)
        {
            result = "";
            if (ba.Length > (start + len))
            {
                for (int i = start; i < (start + len); i++)
                {
                    // For example, the segment bytes 'A', 0x00, 'B' give "AB", so the result can
                    // be shorter than len while the returned position still moves by the full len.
                    if (ba[i] > 0x1f && ba[i] < 127)
                    {
                        result += (char)ba[i];
                    }
                }

            }

            return start + len;
        }

        #endregion


        /// <summary>
        /// All of these go through shared, so setupParms must be called before any Send_ method, or shared is
        /// null and they throw.
        /// </summary>
        serialPortHandler sph { get { return shared.sph; } }
        msgBase mbase { get { return shared.mbase; } }
        msgGlobals mglobals { get { return shared.mglobals; } }
        obbebex915DLLBase dll { get { return shared.dll; } }

        /// <summary>
        /// Sets the shared objects used
        /// to send the commands
        /// </summary>
        public void setupParms(FenviLin.SharedUnits s)
        {
            // Only the reference is stored and nothing is checked. A null s leaves every Send_
            // method throwing on its first property access.
            shared = s;
        }

        /// <summary>
        /// The transport result is kept only when it is not SUCCESS. On SUCCESS, the reply text
        /// must be longer than 5 characters. Characters 3 and 4, right after the command name, are
        /// the reply code, and "00" means the command was accepted. A shorter reply gives
        /// INVALID_PARAMETER, and a null reply gives TIMEOUT_OCCURRED. Every path sets
        /// dll.errorVerbage.
        /// </summary>
        public obbebex915DLLBase.obbebex915ErrorType Send_Data_Then_Handle_Error(byte[] DataToSend)
        {
            // The send and the wait for the reply happen inside mbase. result comes back through
            // the out parameter, and the null check below handles the case where no reply bytes
            // were given.
            obbebex915DLLBase.obbebex915ErrorType success = mbase.SendByteArrayAndWaitForData(DataToSend, out byte[] result);
            if (success == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                String resultstr = string.Empty;
                if (result != null)
                {
                    // sph turns the raw reply bytes into text before the reply code at positions 3
                    // and 4 is read.
                    resultstr = sph.BAtoStr(result);
                    if (resultstr.Length > 5)
                    {
                        // For example, "D1300X" gives "00" and SUCCESS, and "D1305X" gives
                        // MESSAGE_FAILURE. "D1300" has only five characters, so it never reaches
                        // this line and gives INVALID_PARAMETER.
                        string AJ = resultstr.Substring(3, 2);
                        if (AJ == "00")
                        {
                            success = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
                        }
                        else success = obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
                    }
                    else success = obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER;
                }
                else success = obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
                // The stored text describes the mapped result, not the raw transport result, so
                // after any Send_ method callers can read dll.errorVerbage for the outcome that
                // was returned.
                dll.errorVerbage = mbase.errorAsVerbage(success);
                return success;
            }
            else
            {
                dll.errorVerbage = mbase.errorAsVerbage(success);
                return success;
            }
        }

        /////////////////////////////////////////////////////////
        // COMMAND D01  PIN BYPASS
        /////////////////////////////////////////////////////////
        public bool ParseD01(byte[] ba)
        {
            if (ba.Length > 3)
            {
                // Byte 3 is the first byte after the three-character name. '1' (0x31) means true,
                // so "D011" parses as true. "D010", any other character, or a reply of three bytes
                // or fewer gives false.
                return (('1' == ba[3]));
            }
            else return false;
        }

        public byte[] FormatD01(bool Bypass_PIN_Entry)
        {
            // The result is four ASCII bytes, "D011" or "D010", with no length header. This is the
            // same layout that ParseD01 reads.
            return (AsciiStr2ByteArray("D01" + ((Bypass_PIN_Entry == true) ? "1" : "0")));
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D01_PIN_Bypass_Support(bool Bypass_PIN_Entry)
        {
            // Each Send_ wrapper formats first and then sends, so an exception from a Format
            // method is raised before anything reaches mbase.
            return Send_Data_Then_Handle_Error(FormatD01(Bypass_PIN_Entry));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D11
        /////////////////////////////////////////////////////////
        public D11Req ParseD11(byte[] ba)
        {
            D11Req dcmd = new D11Req();

            string cmd = "";
            string len = "";
            string RIDLen = "";
            string RID = "";
            string PkIndexLen = "";
            string PkIndex = "";
            string ModulusLen = "";
            string Modulus = "";
            string checksumLen = "";
            string Exponent = "";
            string Checksum = "";
            string ExpDate = "";
            int temppos = 3;
            // Reads the two length bytes at offsets 3 and 4 as hex. They are not used afterwards,
            // but this moves the position to where the RID length begins.
            temppos = ByteArraySegment2Hex(ba, temppos, 2, out cmd);
            // Each variable field is three ASCII digits followed by that many bytes. FormatD11
            // writes the RID and index lengths as character counts, and the modulus and exponent
            // lengths as byte counts, so each read consumes exactly one field. For a 10-character
            // RID the next prefix starts 13 bytes later.
            temppos = ByteArraySegment2Ascii(ba, temppos, 3, out len);
            int ilen = 0;
            // If a length prefix does not parse, for example because the reply ended and the read
            // gave "", the nested checks stop. The returned object then keeps its defaults, since
            // no field is set unless all four prefixes parse.
            if (Int32.TryParse(len, out ilen))
            {
                temppos = ByteArraySegment2Ascii(ba, temppos, ilen, out RID);
                temppos = ByteArraySegment2Ascii(ba, temppos, 3, out PkIndexLen);
                int iPkIndexLen = 0;
                if (Int32.TryParse(PkIndexLen, out iPkIndexLen))
                {
                    temppos = ByteArraySegment2Ascii(ba, temppos, iPkIndexLen, out PkIndex);
                    temppos = ByteArraySegment2Ascii(ba, temppos, 3, out ModulusLen);
                    int iModulusLen = 0;
                    if (Int32.TryParse(ModulusLen, out iModulusLen))
                    {
                        temppos = ByteArraySegment2Ascii(ba, temppos, iModulusLen, out Modulus);
                        temppos = ByteArraySegment2Ascii(ba, temppos, 3, out checksumLen);
                        int iChecksumLen = 0;
                        if (Int32.TryParse(checksumLen, out iChecksumLen))
                        {
                            temppos = ByteArraySegment2Ascii(ba, temppos, iChecksumLen, out Exponent);
                            // The checksum and expiration date are optional trailers, read only if
                            // bytes remain. The checksum is 20 bytes shown as 40 hex digits,
                            // followed by 6 ASCII bytes of date. When nothing follows the
                            // exponent, both stay empty.
                            if (temppos < ba.Length)
                            {
                                temppos = ByteArraySegment2Hex(ba, temppos, 20, out Checksum);
                            }
                            if (temppos < ba.Length)
                            {
                                temppos = ByteArraySegment2Ascii(ba, temppos, 6, out ExpDate);
                            }
                            // These assignments happen whether or not the optional trailers were
                            // present.
                            dcmd.RID = RID;
                            dcmd.PkIndex = PkIndex;
                            dcmd.Modulus = Modulus;
                            dcmd.Exponent = Exponent;
                            dcmd.Checksum = Checksum;
                            dcmd.ExpirationDate = ExpDate;
                        }
                    }
                }
            }

            return dcmd;
        }


        /// <summary>
        /// The length counts the RID and index as characters but the modulus and exponent as hex
        /// pairs. They must be measured before Trim, so padded input leaves unused trailing bytes
        /// in the array and the header.
        /// </summary>
        public byte[] FormatD11(D11Req req)
        {
            byte[] retval;
            // For example, a RID of 10 characters, index "01", 16 hex digits of modulus and
            // exponent "03" give 3+10+3+2+3+8+3+1 = 33. With the header, the array is 38 bytes.
            int byteAdjust = 3 + req.RID.Length + 3 + req.PkIndex.Length + 3 + (req.Modulus.Length / 2) + 3 + (req.Exponent.Length / 2);
            retval = CreateHeaderWithLength("D11", byteAdjust);
            int j = retval.Length;
            // The resize makes room for exactly byteAdjust bytes after the header. The four
            // appends then fill it in order, each returning the next index in j.
            Array.Resize(ref retval, retval.Length + byteAdjust);
            j = AppendAsciiString_PrefixWithAsciiLength(req.RID.Trim(), retval, j);
            j = AppendAsciiString_PrefixWithAsciiLength(req.PkIndex.Trim(), retval, j);
            j = AppendHexString_PrefixWithAsciiLength(req.Modulus.Trim(), retval, j);
            j = AppendHexString_PrefixWithAsciiLength(req.Exponent.Trim(), retval, j);
            // The checksum is only added when it is exactly 40 hex digits, which is 20 bytes. Any
            // other value is silently left out instead of sending a short field.
            if(!string.IsNullOrWhiteSpace(req.Checksum))
            {
                if (req.Checksum.Length==40)
                {
                    // In the example above, a 40-digit checksum grows the array from 38 to 58
                    // bytes, and the header length is then rewritten as 53.
                    Array.Resize(ref retval, retval.Length + 20);
                    j = AppendHexString_PrefixWithNoAsciiLength(req.Checksum.Trim(), retval, j);
                }
            }
            // The length is set again from the final array size minus the 5-byte header, because
            // the optional 20-byte checksum may have grown the array after the first header was
            // written.
            UpdateHeaderLength(retval, retval.Length - 5);
            // This writes the finished bytes to debug output in <XX> form. It does not change the
            // array.
            DumpHexStr(retval);
            return retval;
        }

        public void DumpHexStr(byte[] messageBytes)
        {
            // A null array logs just "result=". Otherwise each byte appears as <XX>, the same text
            // ByteArrayAsString builds.
            if (messageBytes == null)
            {
                System.Diagnostics.Debug.WriteLine("result=");
            }
            else
            {
                int count = messageBytes.Length;
                string sMessage = string.Empty;
                for (int i = 0; i <= (count - 1); i++)
                {
                    sMessage = sMessage + "<" + messageBytes[i].ToString("X2") + ">";
                }
                System.Diagnostics.Debug.WriteLine("result=" + sMessage);
            }
        }


        public obbebex915DLLBase.obbebex915ErrorType Send_D11_Create_CAPK_File(D11Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD11(req));
        }

        /////////////////////////////////////////////////////////
        // COMMAND D12
        /////////////////////////////////////////////////////////
        public byte[] FormatD12()
        {
            // This is sent as the five ASCII bytes "D1200" with no binary header. The reply is
            // checked in the usual way by Send_Data_Then_Handle_Error.
            return AsciiStr2ByteArray("D1200");
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D12_Clear_CAPK_Files()
        {
            return Send_Data_Then_Handle_Error(FormatD12());
        }


        /////////////////////////////////////////////////////////
        // COMMAND D13
        /////////////////////////////////////////////////////////
        public D13Req ParseD13(byte[] ba)
        {
            D13Req dcmd = new D13Req();

            string cmd = "";
            string requestresponse = "";
            string rnvm = "";
            int rfu = 0;
            string SupportedAID = "";
            string TermAVN = "";
            string TermAVN2nd = "";
            string RecommendAIDName = "";
            // Reading starts at 3 because FormatD13 uses a 3-byte header with no length bytes. The
            // fields follow FormatD13's order: a 2-digit record number, a 2-digit AID number, 32
            // bytes of AID text, and a 4-byte little-endian int.
            int total = 3;
            total = ByteArraySegment2Ascii(ba, total, 2, out cmd);
            total = ByteArraySegment2Ascii(ba, total, 2, out requestresponse);
            total = ByteArraySegment2Ascii(ba, total, 32, out rnvm);
            // ByteArray2int returns 0 if fewer than four bytes remain after total, and the
            // position moves by 4 either way.
            rfu = ByteArray2int(ba, total);
            total += 4;
            // update with the 4 new bytes for AVN
            total = ByteArraySegment2Ascii(ba, total, 4, out TermAVN);
            // The AVN fields are written as 6 bytes. Reading 4 and then skipping 2 keeps the
            // position aligned, so only the first 4 characters of each come back.
            total += 2;
            total = ByteArraySegment2Ascii(ba, total, 4, out TermAVN2nd);
            total += 2;
            // This last field spans bytes 55 to 70 of a 71-byte FormatD13 array. The ASCII reader
            // needs the array to be longer than start + len, so an array of exactly 71 bytes
            // yields "" here.
            total = ByteArraySegment2Ascii(ba, total, 16, out RecommendAIDName);

            // Results are copied only when the first two fields both parse as 16-bit numbers.
            // Otherwise the returned object keeps its defaults, even though the later fields were
            // read.
            if (!string.IsNullOrWhiteSpace(cmd + requestresponse))
            {
                short scmd = 0;
                short sresp = 0;
                if (Int16.TryParse(cmd, out scmd))
                {
                    if (Int16.TryParse(requestresponse, out sresp))
                    {
                        dcmd.RecNumber = scmd;
                        dcmd.AIDNumber = sresp;
                        dcmd.SupportedAID = rnvm;
                        dcmd.PartialNameFlag = rfu;
                        dcmd.TermAVN = TermAVN;
                        dcmd.TermAVN2nd = TermAVN2nd;
                        dcmd.RecommendAIDName = RecommendAIDName;
                    }
                }
            }

            return dcmd;
        }


        /// <summary>
        /// This uses a plain 3-byte header with no length bytes. 68 = 2 + 2 + 32 + 4 + 6 + 6 + 16,
        /// so changing a field width means changing MessageLength too, or MergeByteArrays writes
        /// past the end.
        /// </summary>
        public byte[] FormatD13(D13Req req)
        {
            byte[] retval;
            const int MessageLength = 68;
            retval = CreateHeader("D13");
            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            // RecNumber and AIDNumber must format to exactly two characters, which means 0 to 99.
            // A third character shifts every later field, and the final merge runs past the end
            // and throws.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.RecNumber.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.AIDNumber.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.SupportedAID, 32));
            // PartialNameFlag goes out as a 4-byte little-endian int, which ParseD13 reads back
            // with ByteArray2int.
            j = MergeByteArrays(retval, j, int2ByteArray(req.PartialNameFlag));
            // The AVN fields take 6 bytes each. Each is trimmed of trailing whitespace and padded
            // with NUL bytes.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TermAVN, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TermAVN2nd, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.RecommendAIDName, 16));
            return retval;
        }


        public obbebex915DLLBase.obbebex915ErrorType Send_D13_Update_EMV_Configuration_Table(D13Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD13(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D14
        /////////////////////////////////////////////////////////
        public D14Req ParseD14(byte[] ba)
        {
            D14Req dcmd = new D14Req();

            string RecNumber = "";
            short SchmRef = 0;
            short IssuerRef = 0;
            short TRMDataPresent = 0;
            short TargetRSPercent = 0;
            int FloorLimit = 0;
            int RSThreshold = 0;
            short MaxTargetRSPercent = 0;
            short MerchForceOnlineFlg = 0;
            short BlackListCardSupportFlg = 0;
            short FallBackAllowedFlg = 0;
            string TACDefault = "";
            string TACDenial = "";
            string TACOnline = "";
            string DefaultTDOL = "";
            string DefaultDDOL = "";
            short NextRecord = 0;
            short AutoSelectAppl = 0;
            int EMVCounter = 0;
            string CountryCode = "";
            string CurrencyCode = "";
            string TermCapability = "";
            string AdditionalCapability = "";
            string TermType = "";
            string MerchCatCode = "";
            string TerminalCatCode = "";
            string TermID = "";
            string MerchID = "";
            string AcquireID = "";
            string CAPKIndex = "";
            string PINBypassFlg = "";
            string PINTimeout = "";
            string PINFormat = "";
            string PINScriptNumber = "";
            string PINMacroNumber = "";
            string PINDevriKeyFlg = "";
            string PINDevriMacroNum = "";
            string CardStatDisplayFlg = "";
            short TermCurrExp = 0;
            short IssAcqFlag = 0;
            short NoDisplaySupportFlag = 0;
            short ModifyCandListFlag = 0;
            string StringRFU1 = "";
            string StringRFU2 = "";
            string StringRFU3 = "";
            short ShortRFU1 = 0; // 2 byte rfu
            short ShortRFU2 = 0; // 2 byte rfu
            short ShortRFU3 = 0; // 2 byte rfu

            // Data starts at offset 5, right after the 3-byte name and the 2-byte length that
            // FormatD14 writes. The short and int fields are little-endian binary and the string
            // fields are fixed-width ASCII.
            int i = 5;
            // RecNumber is two ASCII digits. The numeric fields that follow use ByteArray2short
            // and ByteArray2int, which return 0 when the reply is too short, and the position
            // still advances by 2 or 4.
            i = ByteArraySegment2Ascii(ba, i, 2, out RecNumber);
            SchmRef = ByteArray2short(ba, i);
            i += 2;
            IssuerRef = ByteArray2short(ba, i);
            i += 2;
            TRMDataPresent = ByteArray2short(ba, i);
            i += 2;
            TargetRSPercent = ByteArray2short(ba, i);
            i += 2;
            // For example, RecNumber takes offsets 5 and 6 and the four shorts take 7 to 14, so
            // FloorLimit comes from offsets 15 to 18. A value of 5000 arrives as 88 13 00 00.
            FloorLimit = ByteArray2int(ba, i);
            i += 4;
            RSThreshold = ByteArray2int(ba, i);
            i += 4;
            MaxTargetRSPercent = ByteArray2short(ba, i);
            i += 2;
            MerchForceOnlineFlg = ByteArray2short(ba, i);
            i += 2;
            BlackListCardSupportFlg = ByteArray2short(ba, i);
            i += 2;
            FallBackAllowedFlg = ByteArray2short(ba, i);
            i += 2;
            // These widths match FormatD14: 12 bytes for each TAC and 66 for each DOL.
            i = ByteArraySegment2Ascii(ba, i, 12, out TACDefault);
            i = ByteArraySegment2Ascii(ba, i, 12, out TACDenial);
            i = ByteArraySegment2Ascii(ba, i, 12, out TACOnline);
            i = ByteArraySegment2Ascii(ba, i, 66, out DefaultTDOL);
            i = ByteArraySegment2Ascii(ba, i, 66, out DefaultDDOL);
            NextRecord = ByteArray2short(ba, i);
            i += 2;
            AutoSelectAppl = ByteArray2short(ba, i);
            i += 2;
            EMVCounter = ByteArray2int(ba, i);
            i += 4;
            // From here through CardStatDisplayFlg the widths match FormatD14 field for field, 108
            // bytes in all.
            i = ByteArraySegment2Ascii(ba, i, 6, out CountryCode);
            i = ByteArraySegment2Ascii(ba, i, 6, out CurrencyCode);
            i = ByteArraySegment2Ascii(ba, i, 8, out TermCapability);
            i = ByteArraySegment2Ascii(ba, i, 12, out AdditionalCapability);
            i = ByteArraySegment2Ascii(ba, i, 4, out TermType);
            i = ByteArraySegment2Ascii(ba, i, 6, out MerchCatCode);
            i = ByteArraySegment2Ascii(ba, i, 4, out TerminalCatCode);
            i = ByteArraySegment2Ascii(ba, i, 9, out TermID);
            i = ByteArraySegment2Ascii(ba, i, 16, out MerchID);
            i = ByteArraySegment2Ascii(ba, i, 14, out AcquireID);
            i = ByteArraySegment2Ascii(ba, i, 3, out CAPKIndex);
            i = ByteArraySegment2Ascii(ba, i, 2, out PINBypassFlg);
            i = ByteArraySegment2Ascii(ba, i, 4, out PINTimeout);
            i = ByteArraySegment2Ascii(ba, i, 2, out PINFormat);
            i = ByteArraySegment2Ascii(ba, i, 2, out PINScriptNumber);
            i = ByteArraySegment2Ascii(ba, i, 3, out PINMacroNumber);
            i = ByteArraySegment2Ascii(ba, i, 2, out PINDevriKeyFlg);
            i = ByteArraySegment2Ascii(ba, i, 3, out PINDevriMacroNum);
            i = ByteArraySegment2Ascii(ba, i, 2, out CardStatDisplayFlg);
            // These four shorts close the part that matches FormatD14, ending 318 bytes after
            // offset 5.
            TermCurrExp = ByteArray2short(ba, i);
            i += 2;
            IssAcqFlag = ByteArray2short(ba, i);
            i += 2;
            NoDisplaySupportFlag = ByteArray2short(ba, i);
            i += 2;
            ModifyCandListFlag = ByteArray2short(ba, i);
            i += 2;
            // This reads 24 bytes per RFU string, while FormatD14 writes 26 bytes, or 21 for
            // isVX_CXPI. Offsets from here on may not line up with what was sent.
            i = ByteArraySegment2Ascii(ba, i, 24, out StringRFU1);
            i = ByteArraySegment2Ascii(ba, i, 24, out StringRFU2);
            i = ByteArraySegment2Ascii(ba, i, 24, out StringRFU3);
            ShortRFU1 = ByteArray2short(ba, i);
            i += 2;
            ShortRFU2 = ByteArray2short(ba, i);
            i += 2;
            ShortRFU3 = ByteArray2short(ba, i);
            i += 2;

            // The fields are copied only if RecNumber parses as a 16-bit number. Otherwise a
            // default D14Req is returned.
            if (!string.IsNullOrWhiteSpace(RecNumber))
            {
                short iRecNumber = 0;
                if (Int16.TryParse(RecNumber, out iRecNumber))
                {
                    dcmd.RecNumber = iRecNumber;
                    dcmd.SchmRef = SchmRef;
                    dcmd.IssuerRef = IssuerRef;
                    dcmd.TRMDataPresent = TRMDataPresent;
                    dcmd.TargetRSPercent = TargetRSPercent;
                    dcmd.FloorLimit = FloorLimit;
                    dcmd.RSThreshold = RSThreshold;
                    dcmd.MaxTargetRSPercent = MaxTargetRSPercent;
                    dcmd.MerchForceOnlineFlg = MerchForceOnlineFlg;
                    dcmd.BlackListCardSupportFlg = BlackListCardSupportFlg;
                    dcmd.FallBackAllowedFlg = FallBackAllowedFlg;
                    dcmd.TACDefault = TACDefault;
                    dcmd.TACDenial = TACDenial;
                    dcmd.TACOnline = TACOnline;
                    dcmd.DefaultTDOL = DefaultTDOL;
                    dcmd.DefaultDDOL = DefaultDDOL;
                    dcmd.NextRecord = NextRecord;
                    dcmd.AutoSelectAppl = AutoSelectAppl;
                    dcmd.EMVCounter = EMVCounter;
                    dcmd.CountryCode = CountryCode;
                    dcmd.CurrencyCode = CurrencyCode;
                    dcmd.TermCapability = TermCapability;
                    dcmd.AdditionalCapability = AdditionalCapability;
                    dcmd.TermType = TermType;
                    dcmd.MerchCatCode = MerchCatCode;
                    dcmd.TerminalCatCode = TerminalCatCode;
                    dcmd.TermID = TermID;
                    dcmd.MerchID = MerchID;
                    dcmd.AcquireID = AcquireID;
                    dcmd.CAPKIndex = CAPKIndex;
                    dcmd.PINBypassFlg = PINBypassFlg;
                    dcmd.PINTimeout = PINTimeout;
                    dcmd.PINFormat = PINFormat;
                    dcmd.PINScriptNumber = PINScriptNumber;
                    dcmd.PINMacroNumber = PINMacroNumber;
                    dcmd.PINDevriKeyFlg = PINDevriKeyFlg;
                    dcmd.PINDevriMacroNum = PINDevriMacroNum;
                    dcmd.CardStatDisplayFlg = CardStatDisplayFlg;
                    dcmd.TermCurrExp = TermCurrExp;
                    dcmd.IssAcqFlag = IssAcqFlag;
                    dcmd.NoDisplaySupportFlag = NoDisplaySupportFlag;
                    dcmd.ModifyCandListFlag = ModifyCandListFlag;
                    dcmd.StringRFU1 = StringRFU1;
                    dcmd.StringRFU2 = StringRFU2;
                    dcmd.StringRFU3 = StringRFU3;
                    dcmd.ShortRFU1 = ShortRFU1;
                    dcmd.ShortRFU2 = ShortRFU2;
                    dcmd.ShortRFU3 = ShortRFU3;
                }
            }

            return dcmd;
        }

        /// <summary>
        /// 402 is the payload after the 5-byte header. With isVX_CXPI, the three RFU strings shrink
        /// by 5 bytes each, 15 in total, and 15 zero bytes are appended at the end, so the total
        /// stays 402. The two branches must always add up to the same size.
        /// </summary>
        public byte[] FormatD14(D14Req req, bool isVX_CXPI=false)
        {
            // In the default layout, 402 = 318 bytes of fixed fields + 3 × 26 RFU string bytes + 6
            // bytes of RFU shorts.
            const int MessageLength = 402;
            byte[] retval;
            retval = CreateHeaderWithLength("D14", MessageLength);

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            // ToString("00") gives at least two digits, and ZeroPadRight keeps only two, so 5 is
            // sent as "05" and 123 as "12".
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.RecNumber.ToString("00"), 2));
            j = MergeByteArrays(retval, j, short2ByteArray(req.SchmRef));
            j = MergeByteArrays(retval, j, short2ByteArray(req.IssuerRef));
            j = MergeByteArrays(retval, j, short2ByteArray(req.TRMDataPresent));
            j = MergeByteArrays(retval, j, short2ByteArray(req.TargetRSPercent));
            // FloorLimit and RSThreshold go out as 4-byte little-endian ints, so 5000 is 88 13 00
            // 00. The header length written earlier is big-endian.
            j = MergeByteArrays(retval, j, int2ByteArray(req.FloorLimit));
            j = MergeByteArrays(retval, j, int2ByteArray(req.RSThreshold));
            j = MergeByteArrays(retval, j, short2ByteArray(req.MaxTargetRSPercent));
            j = MergeByteArrays(retval, j, short2ByteArray(req.MerchForceOnlineFlg));
            j = MergeByteArrays(retval, j, short2ByteArray(req.BlackListCardSupportFlg));
            j = MergeByteArrays(retval, j, short2ByteArray(req.FallBackAllowedFlg));
            // Each string field is trimmed at the end, then cut or padded with NUL bytes to its
            // width. A null field becomes all zeros instead of throwing.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TACDefault, 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TACDenial, 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TACOnline, 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.DefaultTDOL, 66));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.DefaultDDOL, 66));
            j = MergeByteArrays(retval, j, short2ByteArray(req.NextRecord));
            j = MergeByteArrays(retval, j, short2ByteArray(req.AutoSelectAppl));
            j = MergeByteArrays(retval, j, int2ByteArray(req.EMVCounter));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CountryCode, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CurrencyCode, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TermCapability, 8));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.AdditionalCapability, 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TermType, 4));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.MerchCatCode, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TerminalCatCode, 4));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TermID, 9));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.MerchID, 16));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.AcquireID, 14));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CAPKIndex, 3));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.PINBypassFlg, 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.PINTimeout, 4));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.PINFormat, 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.PINScriptNumber, 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.PINMacroNumber, 3));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.PINDevriKeyFlg, 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.PINDevriMacroNum, 3));
            // The card status display flag is written as 2 bytes and read as 2 by ParseD14.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CardStatDisplayFlg, 2));
            j = MergeByteArrays(retval, j, short2ByteArray(req.TermCurrExp));
            j = MergeByteArrays(retval, j, short2ByteArray(req.IssAcqFlag));
            j = MergeByteArrays(retval, j, short2ByteArray(req.NoDisplaySupportFlag));
            j = MergeByteArrays(retval, j, short2ByteArray(req.ModifyCandListFlag));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.StringRFU1, (isVX_CXPI ? 21 : 26)));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.StringRFU2, (isVX_CXPI ? 21 : 26)));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.StringRFU3, (isVX_CXPI ? 21 : 26)));
            j = MergeByteArrays(retval, j, short2ByteArray(req.ShortRFU1));
            j = MergeByteArrays(retval, j, short2ByteArray(req.ShortRFU2));
            j = MergeByteArrays(retval, j, short2ByteArray(req.ShortRFU3));

            if (isVX_CXPI)
            {
                // Fifteen zero bytes make up for the 5 bytes taken from each RFU string, so j ends
                // exactly at the array end in both layouts.
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight("", 15));
            }

            return retval;
        }


        /// <summary>
        /// This always sends the default, non-VX_CXPI layout.
        /// </summary>
        public obbebex915DLLBase.obbebex915ErrorType Send_D14_Update_EMV_Configuration_Table(D14Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD14(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D15
        /////////////////////////////////////////////////////////

        public byte[] FormatD15(D15Req req)
        {
            byte[] retval;
            // 120 = 2 + 4 + 36 + 11 + 32 + 4 + 31, the widths merged below. With the header, the
            // array is 125 bytes.
            const int MessageLength = 120;
            retval = CreateHeaderWithLength("D15", MessageLength);

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.RecNumber.ToString("00"), 2));
            // InNbrOfTransactions and inEMVTableRecords are written as little-endian ints, while
            // the header length is big-endian.
            j = MergeByteArrays(retval, j, int2ByteArray(req.InNbrOfTransactions));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.szSchemeLabel, 36));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.szRID, 11));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.szCSNList, 32));
            j = MergeByteArrays(retval, j, int2ByteArray(req.inEMVTableRecords));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.szCSNListFile, 31));

            return retval;
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D15_Update_EMV_Configuration_Table(D15Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD15(req));
        }


        ////////////////////////////////////////////////
        //      D16         /////////////////////
        ////////////////////////////////////////////////
        public byte[] FormatD16(D16Req req)
        {
            byte[] retval;
            // The payload is 5 ASCII digits after a plain 3-byte header: 2 for the table number
            // and 3 for the record count. Table 3 with 12 records gives "D1603012". Values needing
            // more digits overflow the array and throw.
            const int MessageLength = 5;
            retval = CreateHeader("D16");

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sTableNumber.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.iNumberOfRecords.ToString("000")));

            return retval;
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D16_Update_EMV_Configuration_Table(D16Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD16(req));
        }

        /////////////////////////////////////////////////////////
        // COMMAND D17
        /////////////////////////////////////////////////////////

        public byte[] FormatD17(D17Req req)
        {
            byte[] retval;
            // 47 = 3 + 32 + 2 + 2 + 2 + 1 + 1 + 1 + 3. Each ToString width is only a minimum, so a
            // value with more digits than its slot overruns the array.
            const int MessageLength = 47;
            retval = CreateHeaderWithLength("D17", MessageLength);

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.iRecNumber.ToString("000")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.SupportedAID, 32));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sEMVTrecNumber.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sMaxAIDLength.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sApplicationFlow.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sPartialName.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sAccySelFlag.ToString("0")));
            // A scheme of zero or less sends the contactless flag as "0" and the scheme as "000",
            // whatever sCTLSEnableFlag holds.
            if (0 < req.sTransactionScheme)
            {
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sCTLSEnableFlag.ToString("0")));
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.sTransactionScheme.ToString("000")));
            }
            else
            {
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray("0"));
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray("000"));
            }
            return retval;
        }


        public obbebex915DLLBase.obbebex915ErrorType Send_D17_Update_EMV_Configuration_Table(D17Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD17(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D18
        /////////////////////////////////////////////////////////


        public byte[] FormatD18(D18Req req)
        {
            byte[] retval;
            // 24 = 6 + 6 + 12. Each field is left-padded with '0', so a FloorLimit of "1500" is
            // sent as "000000001500".
            const int MessageLength = 24;
            retval = CreateHeader("D18");
            int j = retval.Length;
            // If any of the three fields is empty, only the bare "D18" is sent with no payload.
            // Null fields pass this check and then throw in PadLeft.
            if (req.BelowFloorLimitTermCapabilities != "" && req.AboveFloorLimitTermCapabilities != "" && req.FloorLimit != "")
            {
                Array.Resize(ref retval, retval.Length + MessageLength);
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray_PadLeftAsciiZero(req.BelowFloorLimitTermCapabilities, 6));
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray_PadLeftAsciiZero(req.AboveFloorLimitTermCapabilities, 6));
                j = MergeByteArrays(retval, j, AsciiStr2ByteArray_PadLeftAsciiZero(req.FloorLimit, 12));
            }
            return retval;
        }


        public obbebex915DLLBase.obbebex915ErrorType Send_D18_Update_EMV_Configuration_Table(D18Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD18(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D19
        /////////////////////////////////////////////////////////

        public byte[] FormatD19(D19Req req)
        {
            byte[] retval;
            // 121 = 3 + 20 + 3×12 + 3×10 + 8 + 2 + 6 + 10 + 3 + 3.
            const int MessageLength = 121;
            retval = CreateHeaderWithLength("D19", MessageLength);

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            // RecNumber formats to at least three digits and ZeroPadRight keeps three, so 1234 is
            // sent as "123".
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.RecNumber.ToString("000"), 3));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.GroupName, 20));
            // Each limit is turned into hundredths by the Imply2DecimalPlacess overload that fits
            // its type, then left-aligned and padded with NUL bytes to 12. For example, 25.00
            // becomes "2500" followed by eight zero bytes.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.CTLSFloorLimit), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.CTLSCVMLimit), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.CTLSTRNLimit), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTACDefault, 10));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTACDenial, 10));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTACOnline, 10));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.VISATTQ, 8));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.MTVIndex.ToString("00"), 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.TeminalCapabilities, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.AdditionalTerminal, 10));
            // Only the last three characters of the country and currency codes are kept. For
            // example, "0840" sends "840". A null code throws.
            string strCTLSCountryCode = req.CTLSCountryCode.Length > 3 ? req.CTLSCountryCode.Substring(req.CTLSCountryCode.Length - 3, 3) : req.CTLSCountryCode;
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(strCTLSCountryCode, 3));
            string strCTLSCurrencyCode = req.CTLSCurrencyCode.Length > 3 ? req.CTLSCurrencyCode.Substring(req.CTLSCurrencyCode.Length - 3, 3) : req.CTLSCurrencyCode;
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(strCTLSCurrencyCode, 3));
            return retval;
        }


        public obbebex915DLLBase.obbebex915ErrorType Send_D19_Update_EMV_Configuration_Table(D19Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD19(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D20
        /////////////////////////////////////////////////////////

        public byte[] FormatD20(D20Req req)
        {
            byte[] retval;
            // 41 = 3 + 2 + 6 + 2 + 12 + 4 + 12.
            const int MessageLength = 41;
            retval = CreateHeaderWithLength("D20", MessageLength);

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.RecNumber.ToString("000"), 3));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSMerchantType, 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTermTranInfo, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTermTranType, 2));
            // The receipt limit and reader floor limit are 12-byte hundredths amounts, built the
            // same way as in FormatD19.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.CTLSReqReceiptLimit), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSOptionStatus, 4));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.CTLSReaderFloorLimit), 12));

            return retval;
        }


        public obbebex915DLLBase.obbebex915ErrorType Send_D20_Update_EMV_Configuration_Table(D20Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD20(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D21
        /////////////////////////////////////////////////////////

        public byte[] FormatD21(D21Req req)
        {
            byte[] retval;
            // 63 = 3 + 7×2 + 20 + 12 + 12 + 2.
            const int MessageLength = 63;
            retval = CreateHeaderWithLength("D21", MessageLength);

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.RecNumber.ToString("000"), 3));
            // The numeric capability fields format to at least two digits and ZeroPadRight cuts
            // them to two, so a value over 99 loses its trailing digits.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.EESTIndex.ToString("00"), 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CardInputCap.ToString("00"), 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.SecurityCapability.ToString("00"), 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.EMVCVMReqCapabilities.ToString("00"), 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.EMVNoCVMReqCapabilities.ToString("00"), 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.MagStripeCVMReqCapabilities.ToString("00"), 2));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.MagStripeNoCVMReqCapabilities.ToString("00"), 2));
            // DefaultUDOL takes 20 bytes, cut or padded with NUL bytes.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.DefaultUDOL, 20));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.RdrCTLSTransLimitNoOnDeviceCVM), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.RdrCTLSTransLimitOnDeviceCVM), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.KernelConfig.ToString("00"), 2));
            return retval;
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D21_Update_EMV_Configuration_Table(D21Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD21(req));
        }

        /////////////////////////////////////////////////////////
        // COMMAND D22
        /////////////////////////////////////////////////////////
        public byte[] FormatD22(D22Req req)
        {
            byte[] retval;
            const int MessageLength = 28;
            retval = CreateHeader("D22");

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            // After the plain 3-byte header, the payload starts with its own 2-byte length written
            // little-endian by short2ByteArray. 26 = 20 + 2 + 2 + 1 + 1 counts the fields that
            // follow, and the 28 in MessageLength adds the two length bytes. Changing a field
            // width means changing both numbers.
            j = MergeByteArrays(retval, j, short2ByteArray(26));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.MerchCustomData, 20));
            j = MergeByteArrays(retval, j, short2ByteArray(req.MaxNumTornTransRec));
            j = MergeByteArrays(retval, j, short2ByteArray(req.MaxLifeOfTornTransRec));
            // The two balance flags are single ASCII digits, so each must be 0 to 9.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.BalReadBeforeGAC.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.BalReadAfterGAC.ToString("0")));
            return retval;
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D22_Update_EMV_Configuration_Table(D22Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD22(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D23
        /////////////////////////////////////////////////////////
        public byte[] FormatD23(D23Req req)
        {
            byte[] retval;
            const int MessageLength = 96;
            retval = CreateHeader("D23");

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            // As in FormatD22, a little-endian length follows the plain header. 94 = 2 + 12 + 12 +
            // 6 + 3×10 + 3×2 + 12 + 12 + 2, and the 96 in MessageLength adds the two length bytes.
            j = MergeByteArrays(retval, j, short2ByteArray(94));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.EESTIndex.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.CTLSCVMLimit), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.CTLSTranLimit), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTermCapabilities, 6));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTACDefault, 10));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTACDeniel, 10));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.CTLSTACOnline, 10));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.SecurityCapability.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.EMVCVMReqCapabilities.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.EMVNoCVMReqCapabilities.ToString("00")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.RdrCTLSTransLimitNoOnDeviceCVM), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(Imply2DecimalPlacess(req.RdrCTLSTransLimitOnDeviceCVM), 12));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.KernelConfig.ToString("00")));
            return retval;
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D23_Update_EMV_Configuration_Table(D23Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD23(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D25
        /////////////////////////////////////////////////////////
        public byte[] FormatD25(D25Req req)
        {
            byte[] retval;
            // 16 = nine single-digit flags + 7 RFU bytes. Each flag value must be 0 to 9 to fit in
            // one byte.
            const int MessageLength = 16;
            retval = CreateHeader("D25");

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.VisaDEBIT.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.CTLSmode.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.PDOL.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.ValueLink.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.SoftCardNFC.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.AMEXCTLSmode.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.Mobile.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.DebitEMV_AID.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.PayPass.ToString("0")));
            // RFU is trimmed and padded with NUL bytes to 7. A null RFU gives seven zero bytes.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.RFU, 7));
            DumpHexStr(retval);
            return retval;

        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D25_Update_EMV_Configuration_Table(D25Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD25(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D26
        /////////////////////////////////////////////////////////
        public byte[] FormatD26(D26Req req)
        {
            byte[] retval;
            // 10 = 2 for the index + 1 for the 0x1D separator + 2 for the record number + 1 for
            // the 0x1C separator + 4 for the version name. The AID adds one byte per character, so
            // a 14-character AID gives a 24-byte payload and a 27-byte array.
            int MessageLength = 10 + req.AID.Length;
            retval = CreateHeader("D26");

            int j = retval.Length;
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.CardSupportedIndex.ToString("00")));
            j = MergeByte(retval, j, 0x1D);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.RecordNumber.ToString("00")));
            // The AID is copied as it is, with no trimming or padding. A null AID already throws
            // at the length calculation above.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.AID));
            j = MergeByte(retval, j, 0x1C);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray_ZeroPadRight(req.ApplicationVersionName, 4));

            return retval;

        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D26_Update_EMV_Configuration_Table(D26Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD26(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D27
        /////////////////////////////////////////////////////////
        public byte[] FormatD27()
        {
            // Only the three name bytes are sent, with no payload or length.
            return AsciiStr2ByteArray("D27");
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D27_Clear_CAPK_Files()
        {
            return Send_Data_Then_Handle_Error(FormatD27());
        }

        /////////////////////////////////////////////////////////
        // COMMAND D30
        /////////////////////////////////////////////////////////

        public byte[] FormatD30(D30Req req)
        {
            byte[] retval;
            retval = CreateHeader("D30");

            int j = retval.Length;

            string line1 = "";
            string line2 = "";
            string line3 = "";
            string line4 = "";

            // Each line is cut to 16 characters, and its kept length feeds MessageLength. A null
            // line throws at its Length.
            int req1len = req.TextLine1.Length;
            if (req1len > 16)
            {
                req1len = 16;
                line1 = req.TextLine1.Substring(0, 16);
            }
            else
                line1 = req.TextLine1;

            int req2len = req.TextLine2.Length;
            if (req2len > 16)
            {
                req2len = 16;
                line2 = req.TextLine2.Substring(0, 16);
            }
            else
                line2 = req.TextLine2;

            int req3len = req.TextLine3.Length;
            if (req3len > 16)
            {
                req3len = 16;
                line3 = req.TextLine3.Substring(0, 16);
            }
            else
                line3 = req.TextLine3;

            int req4len = req.TextLine4.Length;
            if (req4len > 16)
            {
                req4len = 16;
                line4 = req.TextLine4.Substring(0, 16);
            }
            else
                line4 = req.TextLine4;

            // There are 11 fixed bytes: six FS separators and five one-digit flags. The lines
            // "TOTAL", "", "", "" give 11 + 5 = 16 payload bytes after the 3-byte name.
            int MessageLength = (5 + 1 + 5) + (req1len + req2len + req3len + req4len);
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByte(retval, j, FS);
            // Each flag must format to one digit. A value of 10 or more writes one byte too many,
            // and the last merge then overruns the array.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.ClearOrDisplayNew.ToString("0")));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine1.ToString("0")));
            // After the clear flag, each line contributes its amount flag, then its text, then FS.
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line1));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine2.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line2));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine3.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line3));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine4.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line4));
            j = MergeByte(retval, j, FS);
            return retval;
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D30_Update_EMV_Configuration_Table(D30Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD30(req));
        }


        /////////////////////////////////////////////////////////
        // COMMAND D32
        /////////////////////////////////////////////////////////

        public byte[] FormatD32(D32Req req)
        {
            byte[] retval;
            retval = CreateHeader("D32");

            int j = retval.Length;

            string line1 = "";
            string line2 = "";
            string line3 = "";
            string line4 = "";

            // The layout is the same as FormatD30, but each line may hold up to 32 characters, so
            // a 40-character line sends only its first 32.
            int req1len = req.TextLine1.Length;
            if (req1len > 32)
            {
                req1len = 32;
                line1 = req.TextLine1.Substring(0, 32);
            }
            else
                line1 = req.TextLine1;

            int req2len = req.TextLine2.Length;
            if (req2len > 32)
            {
                req2len = 32;
                line2 = req.TextLine2.Substring(0, 32);
            }
            else
                line2 = req.TextLine2;

            int req3len = req.TextLine3.Length;
            if (req3len > 32)
            {
                req3len = 32;
                line3 = req.TextLine3.Substring(0, 32);
            }
            else
                line3 = req.TextLine3;

            int req4len = req.TextLine4.Length;
            if (req4len > 32)
            {
                req4len = 32;
                line4 = req.TextLine4.Substring(0, 32);
            }
            else
                line4 = req.TextLine4;

            // Four full 32-character lines give the largest payload, 11 + 128 = 139 bytes.
            int MessageLength = (5 + 1 + 5) + (req1len + req2len + req3len + req4len);
            Array.Resize(ref retval, retval.Length + MessageLength);
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.ClearOrDisplayNew.ToString("0")));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine1.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line1));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine2.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line2));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine3.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line3));
            j = MergeByte(retval, j, FS);
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(req.bShowAmountLine4.ToString("0")));
            j = MergeByteArrays(retval, j, AsciiStr2ByteArray(line4));
            j = MergeByte(retval, j, FS);
            return retval;
        }

        public obbebex915DLLBase.obbebex915ErrorType Send_D32_Update_EMV_Configuration_Table(D32Req req)
        {
            return Send_Data_Then_Handle_Error(FormatD32(req));
        }

        /////////////////////////////////////////////////////////
        // COMMAND D10
        /////////////////////////////////////////////////////////

        public string D10(int StartRecord, int FieldToRetrieve, List<cD10Condition> Conditions)
        {
            string cond = "";
            // Each condition's AsString text is joined in list order. A null Conditions list
            // throws here.
            foreach (cD10Condition mem in Conditions)
            {
                cond += mem.AsString();
            }
            // For example, StartRecord 1, field 5 and no conditions give "D1001" "001" "005" "00"
            // "000", followed by the four literal characters "<FS>" rather than byte 28. The
            // condition length counts characters. The string is returned as it is and not sent.
            return "D1001" +
                StartRecord.ToString("000") +
                FieldToRetrieve.ToString("000") +
                Conditions.Count().ToString("00") +
                cond.Length.ToString("000") +
                ((cond.Length > 0) ? (cond) : ("<FS>"));
        }

        /// <summary>
        /// Builds the request string used
        /// to retrieve a field value from the tables.
        /// </summary>
        /// <param name="StartRecord"></param>
        /// <param name="FieldToRetrieve"></param>
        /// <param name="Conditions"></param>
        /// <returns></returns>
        public string Retrieve_Table_Field_Value_D10(int StartRecord, int FieldToRetrieve, List<cD10Condition> Conditions)
        {
            // This returns exactly the string that D10 builds, with the same arguments.
            return D10(StartRecord, FieldToRetrieve, Conditions);
        }

    }
}
