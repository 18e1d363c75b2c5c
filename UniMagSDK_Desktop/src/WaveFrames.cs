/*
 * Builds and decodes 8-bit stereo audio buffers for a command link carried over an audio channel.
 * On the output side, a hex command string becomes a wave in one of two ways.
 * makeCommandWaveBuffer splits each hex digit into 2-bit flags and maps each flag to a fixed
 * sample pattern. synthesizeCommandString turns each byte into four 2-bit codes, plays each code
 * as a burst of one of four tones, and frames the bursts with 2000 Hz pause periods. The two
 * makePowerWaveBuffer variants produce a steady repeating tone. On the input side,
 * SetCommParameters must run first: it derives the run-length thresholds that parseWaveData uses
 * to turn samples into a bit string and then into a hex string. Shared static state covers those
 * thresholds, the parseFlag resume offset, the waveDirection polarity used by the flag generators,
 * and a tone cache keyed by sample rate, direction and wave type.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace UniMagSDK_Desktop
{
    using HWAVEOUT = IntPtr;
    using HWAVEIN = IntPtr;

    public class WaveFrames
    {
        /// <summary>
        /// One entry per kQIT_PERIOD_FREQ tone, each holding that tone's single period repeated 10
        /// times. synthesizeCommandString reuses it only while the three fields below match its
        /// arguments, and rebuilds every entry when any of them differs.
        /// </summary>
        private static byte[][] cachedFskChunk;
        private static int cachedFskChunk_freq;
        private static bool cachedFskChunk_dir;
        private static string cachedFskChunk_type;

        /// <summary>
        /// Start index for parseWaveData's scan. Starting at 1 and stepping by 2 reads every other
        /// byte, so only one channel of the interleaved data is examined. After a decode attempt
        /// that yields nothing, parseWaveData stores the position where its scan stopped here.
        /// </summary>
        public static int parseFlag = 1;
        /// <summary>
        /// Run-length thresholds in samples, filled by SetCommParameters and zero until it is
        /// called. parsePoint1 is the length that emits the first bit of a run, parsePoint2 emits
        /// the second, and runs past parsePoint3 end a burst.
        /// </summary>
        private static int parsePoint1 = 0;
        private static int parsePoint2 = 0;
        private static int parsePoint3 = 0;
        /// <summary>
        /// Both defaults are read only inside SetCommParameters, after being overwritten by its
        /// arguments.
        /// </summary>
        private static int waveBaudRate = 4800;
        /// <summary>
        /// 1 swaps the two four-byte half-cycle patterns in the 48K and 24K flag generators, which
        /// inverts the output polarity. It is set from a bool by SetCommParameters.
        /// </summary>
        private static int waveDirection = 0;
        private static int sampleFrequency = 48000;
        /// <summary>
        /// Set by makeCommandWaveBuffer to the task type of the most recently built command.
        /// </summary>
        public static TaskType state = TaskType.None;

        /// <summary>
        /// Table lookup of a frame count for a 2400 or 2000 Hz power-up tone, keyed by sample rate.
        /// A rate missing from the table, or any other tone frequency, falls through to the initial
        /// 9. For example, 44100 Hz with 2000 gives 10, and 44100 Hz with 3000 gives 9.
        /// </summary>
        public static int getPowerWaveFrames(int sampleFrequency, int powerupFrequency)
        {
            int frames = 9;
            if (powerupFrequency == 2400)
            {
                switch (sampleFrequency)
                {
                    case 48000:
                        frames = 9;
                        break;
                    case 44100:
                        frames = 8;
                        break;
                    case 41000:
                        frames = 8;
                        break;
                    case 32000:
                        frames = 7;
                        break;
                    case 24000:
                        frames = 4;
                        break;
                    case 22050:
                        frames = 4;
                        break;
                    case 16000:
                        frames = 3;
                        break;
                    case 12000:
                        frames = 2;
                        break;
                    case 11025:
                        frames = 2;
                        break;
                    case 8000:
                        frames = 1;
                        break;
                    default:
                        break;
                }
            }
            else if (powerupFrequency == 2000)
            {
                switch (sampleFrequency)
                {
                    case 48000:
                        frames = 11;
                        break;
                    case 44100:
                        frames = 10;
                        break;
                    case 41000:
                        frames = 9;
                        break;
                    case 32000:
                        frames = 7;
                        break;
                    case 24000:
                        frames = 5;
                        break;
                    case 22050:
                        frames = 4;
                        break;
                    case 16000:
                        frames = 3;
                        break;
                    case 12000:
                        frames = 3;
                        break;
                    case 11025:
                        frames = 2;
                        break;
                    case 8000:
                        frames = 1;
                        break;
                    default:
                        break;
                }
            }
            return frames;
        }

        /// <summary>
        /// Builds one cycle and then repeats it period times. The cycle is 4 zero bytes, then
        /// packNumber copies of audioDataNum1, then 4 zero bytes, then packNumber copies of
        /// audioDataNum0. audioDataNum0 is audioDataNum1 with its two 2-byte halves swapped. Unlike
        /// the flag generators, it ignores waveDirection.
        /// </summary>
        public static byte[] makePowerWaveBuffer(int packNumber, int period)
        {
            int i = 0;
            int j = 0;
            int initNumPoint = 0;
            byte[] audioDataNum1 = new byte[] { 0xFF, 0x7F, 0x00, 0x80 };
            byte[] audioDataNum0 = new byte[] { 0x00, 0x80, 0xFF, 0x7F };
            byte[] audioDataInit = new byte[4];
            // Counts both zero blocks and both pattern runs, so the cycle is filled exactly. For
            // example, packNumber 9 gives 8 + 8·9 = 80 bytes, and period 100 then yields an
            // 8000-byte result.
            var maxpos = 2 * audioDataInit.Length + (audioDataNum1.Length + audioDataNum0.Length) * packNumber;
            byte[] powerUpBuffer = new byte[maxpos];
            byte[] buffer = new byte[period * maxpos];

            i = 0;
            for (; i < audioDataInit.Length; i++)
            {
                powerUpBuffer[initNumPoint++] = audioDataInit[i];
            }
            for (j = 0; j < packNumber; j++)
            {
                for (i = 0; i < audioDataNum1.Length; i++)
                {
                    powerUpBuffer[initNumPoint++] = audioDataNum1[i];
                }
            }

            for (i = 0; i < audioDataInit.Length; i++)
            {
                powerUpBuffer[initNumPoint++] = audioDataInit[i];
            }
            for (j = 0; j < packNumber; j++)
            {
                for (i = 0; i < audioDataNum0.Length; i++)
                {
                    powerUpBuffer[initNumPoint++] = audioDataNum0[i];
                }
            }

            initNumPoint = 0;
            // initNumPoint is reset first so it can serve as the write index into the output.
            for (j = 0; j < period; j++)
            {
                for (i = 0; i < maxpos; i++)
                {
                    buffer[initNumPoint++] = powerUpBuffer[i];
                }
            }

            powerUpBuffer = null;

            return buffer;
        }

        /// <summary>
        /// Decodes one channel of 8-bit samples into a hex string. Bytes below 0x80 count as low
        /// and the rest as high. The lengths of consecutive runs become "1" bits for low runs and
        /// "0" bits for high runs: a run reaching parsePoint1 gives one bit, and one reaching
        /// parsePoint2 gives a second. The resulting bit string is then searched for a lead-in
        /// pattern and a marker, and the 10-character groups after the marker are unpacked into 4
        /// bits each. An empty string means nothing decoded.
        /// </summary>
        public static string parseWaveData(byte[] waveData, long m_lCount)
        {
            int i = 0, j = 0, k = 0, lowLevelLen = 0, highLevelLen = 0, pz = 0, temppp = 0;
            string AudioData = "";
            string AudioDatabyteP = "";
            string AudioDatabyte = "";
            string strDatabyte0P = "0011001101";
            string strDatabyte1P = "1100110010";

            // m_lCount bounds the scan, so the caller must ensure it does not exceed
            // waveData.Length.
            for (j = parseFlag; j < m_lCount; j += 2)
            {
                if (waveData[j] < 0x80)
                {
                    lowLevelLen++;
                    // The first sample of a new run closes the previous run. If that run was
                    // shorter than parsePoint1, it is treated as a glitch and all bits gathered so
                    // far are discarded.
                    if (lowLevelLen == 1)
                    {
                        if (highLevelLen < parsePoint1)
                        {
                            AudioData = "";
                        }
                        highLevelLen = 0;
                    }
                    else if (lowLevelLen == parsePoint1)
                    {
                        // With SetCommParameters(4800, false, 48000), the thresholds are 5, 16 and
                        // 31. A low run of 8 samples then adds "1", a run of 20 adds "11", and a
                        // run passing 31 ends the burst.
                        AudioData += "1";
                    }
                    else if (lowLevelLen == parsePoint2)
                    {
                        AudioData += "1";
                    }
                    else if (lowLevelLen > parsePoint3)
                    {
                        // An over-long run ends the scan once at least 160 bits have been
                        // collected. With fewer bits, it only restarts collection, so short bursts
                        // are dropped.
                        if (AudioData.Length >= 160)
                            break;
                        AudioData = "";
                    }
                }
                else
                {
                    highLevelLen++;
                    if (highLevelLen == 1)
                    {
                        if (lowLevelLen < parsePoint1)
                        {
                            AudioData = "";
                        }
                        lowLevelLen = 0;
                    }
                    else if (highLevelLen == parsePoint1)
                    {
                        AudioData += "0";
                    }
                    else if (highLevelLen == parsePoint2)
                    {
                        AudioData += "0";
                    }
                    else if (highLevelLen > parsePoint3)
                    {
                        if (AudioData.Length >= 160)
                            break;
                        AudioData = "";
                    }
                }
            }

            // pz is where the scan stopped. If the loop reached m_lCount, no complete burst was
            // found: decoding is skipped, "" is returned, and parseFlag stays unchanged.
            pz = j;

            if (pz < m_lCount)
            {
                k = 0;
                AudioDatabyteP = "";
                // The lead-in pattern must start within the first 290 characters, and the check
                // below also requires it to start before position 280.
                temppp = AudioData.Length < 290 ? AudioData.Length : 290;

                lowLevelLen = AudioData.IndexOf(strDatabyte0P, 0, temppp);
                if (lowLevelLen >= 0 && lowLevelLen < 280)
                {
                    k = 1;
                    // The 20-character marker must come after the first lead-in. Then the
                    // non-overlapping lead-in repeats before the marker are counted, stepping by
                    // 10, and at least 10 occurrences (0x0A) are required.
                    highLevelLen = AudioData.IndexOf("01001011010100101101");
                    if (highLevelLen > lowLevelLen)
                    {
                        while (true)
                        {
                            lowLevelLen = AudioData.IndexOf(strDatabyte0P, lowLevelLen + 10);
                            if (lowLevelLen == -1 || lowLevelLen >= highLevelLen)
                                break;
                            k++;
                        }
                        if (k >= 0x0A)
                        {
                            // Data groups begin immediately after the 20-character marker. Any
                            // trailing group shorter than 10 characters is ignored.
                            j = highLevelLen + 20;
                            for (; j < AudioData.Length - 9; j += 10)
                            {
                                // Each group must start with "0" and end with "1". Any group that
                                // breaks this clears all output and stops, so a result survives
                                // only if every complete group after the marker is valid.
                                if (AudioData.Substring(j, 1) == "0" && AudioData.Substring(j + 9, 1) == "1")
                                {
                                    // The four middle pairs are read from last to first, with "01"
                                    // giving 1 and "10" giving 0. For example, the group
                                    // "0100101011" has pairs 10, 01, 01, 01; read backwards they
                                    // give "1110", which becomes the hex digit E.
                                    for (i = 4; i > 0; i--)
                                    {
                                        AudioDatabyte = AudioData.Substring(j + i * 2 - 1, 2);
                                        if (AudioDatabyte == "01")
                                        {
                                            AudioDatabyteP = AudioDatabyteP + "1";
                                        }
                                        else if (AudioDatabyte == "10")
                                        {
                                            AudioDatabyteP = AudioDatabyteP + "0";
                                        }
                                        else
                                        {
                                            AudioDatabyteP = "";
                                            break;
                                        }
                                    }
                                    // i stays above zero only when the inner loop broke on an
                                    // invalid pair, so that error also ends the group loop.
                                    if (i > 0)
                                        break;
                                }
                                else
                                {
                                    AudioDatabyteP = "";
                                    break;
                                }
                            }
                            // A failed decode stores the stop position in parseFlag, so the next
                            // call starts scanning from there.
                            if (AudioDatabyteP == "")
                            {
                                parseFlag = pz;
                            }
                            return BinStrtoHexStr(AudioDatabyteP);
                        }
                    }
                }

                // Reached when the first pass found no lead-in, no marker after it, or fewer than
                // 10 repeats. The second pass uses the bitwise complements of both patterns,
                // expects groups framed by "1…0", and inverts the pair mapping, so a bit string
                // with inverted polarity decodes to the same hex.
                k = 0;
                AudioDatabyteP = "";
                temppp = AudioData.Length < 290 ? AudioData.Length : 290;

                lowLevelLen = AudioData.IndexOf(strDatabyte1P, 0, temppp);
                if (lowLevelLen >= 0 && lowLevelLen < 280)
                {
                    k = 1;
                    highLevelLen = AudioData.IndexOf("10110100101011010010");
                    if (highLevelLen > lowLevelLen)
                    {
                        while (true)
                        {
                            lowLevelLen = AudioData.IndexOf("1100110010", lowLevelLen + 10);
                            if (lowLevelLen == -1 || lowLevelLen >= highLevelLen)
                                break;
                            k++;
                        }
                        if (k >= 0x0A)
                        {
                            j = highLevelLen + 20;
                            for (; j < AudioData.Length - 9; j += 10)
                            {
                                if (AudioData.Substring(j, 1) == "1" && AudioData.Substring(j + 9, 1) == "0")
                                {
                                    for (i = 4; i > 0; i--)
                                    {
                                        AudioDatabyte = AudioData.Substring(j + i * 2 - 1, 2);
                                        if (AudioDatabyte == "01")
                                        {
                                            AudioDatabyteP = AudioDatabyteP + "0";
                                        }
                                        else if (AudioDatabyte == "10")
                                        {
                                            AudioDatabyteP = AudioDatabyteP + "1";
                                        }
                                        else
                                        {
                                            AudioDatabyteP = "";
                                            break;
                                        }
                                    }
                                    if (i > 0)
                                        break;
                                }
                                else
                                {
                                    AudioDatabyteP = "";
                                    break;
                                }
                            }
                            if (AudioDatabyteP == "")
                            {
                                parseFlag = pz;
                            }

                            return BinStrtoHexStr(AudioDatabyteP);
                        }
                    }
                }

                // Reached only when neither pass returned, in which case AudioDatabyteP is still
                // "".
                if (AudioDatabyteP == "")
                {
                    parseFlag = pz;
                }
            }

            return BinStrtoHexStr(AudioDatabyteP);
        }

        /// <summary>
        /// Converts each 4-character group to one hex digit, so 8 bits become 2 digits. Characters
        /// beyond the last multiple of 4 are dropped, and an empty input returns "".
        /// </summary>
        private static string BinStrtoHexStr(string strBin)
        {
            int len = strBin.Length / 4;
            uint tempint = 0;
            string strHex = "";
            for (int i = 0; i < len; i++)
            {
                // Parses the group in base 2. A character other than 0 or 1 would make Convert
                // throw a FormatException, but parseWaveData only produces 0s and 1s.
                tempint = System.Convert.ToUInt32(strBin.Substring(i * 4, 4), 2);
                // Precision 0 on the X format gives a single uppercase digit for values 0 to 15.
                strHex += string.Format("{0:X000}", tempint).ToString();
            }
            return strHex;
        }

        /// <summary>
        /// Stores the link settings and derives the run-length thresholds for parseWaveData from
        /// samples per half bit. A baudRate of 0 causes a divide-by-zero exception.
        /// </summary>
        public static void SetCommParameters(int baudRate, bool direction, int sampleRate)
        {
            waveBaudRate = baudRate;
            if (direction == true)
            {
                waveDirection = 1;
            }
            else
            {
                waveDirection = 0;
            }
            sampleFrequency = sampleRate;
            // Example: 48000 Hz at 4800 baud gives 48000/9600 = 5, 3·48000/9600 = 15 and
            // 3·48000/4800 = 30. After the increments below, these become 5, 16 and 31.
            parsePoint1 = sampleFrequency / (waveBaudRate * 2);
            parsePoint2 = 3 * sampleFrequency / (waveBaudRate * 2);
            parsePoint3 = 3 * sampleFrequency / waveBaudRate;
            // When the rate is below twice the baud rate, parsePoint1 is 0 and the function
            // returns before parsePoint2 and parsePoint3 are incremented.
            if (parsePoint1 < 1)
            {
                return;
            }
            else if (parsePoint1 == 1)
            {
                // A run length of 1 is consumed by the transition branch in parseWaveData, so a
                // parsePoint1 of 1 could never be matched. For example, 9600 Hz at 4800 baud
                // yields 2, 4 and 7.
                parsePoint1++;
            }
            parsePoint2++;
            parsePoint3++;
        }

        /// <summary>
        /// Wraps strCommand in a leader and a trailer, maps every character to a nibble-sized
        /// value, then converts each pair of characters into four wave chunks via
        /// getWaveBufferDataByFlag. The chunks are concatenated into one buffer. The leader and
        /// trailer always make the string non-empty, so the non-null branch is taken.
        /// </summary>
        public static byte[] makeCommandWaveBuffer(string strCommand, int frequencyOutput, TaskType cmdState)
        {
            string strCmd = "";
            int i = 0;
            int cachNumber = 300;
            int audioDatawithPZNUL = 400;
            state = cmdState;

            // Connect lengthens only the trailer, from 20 to 30 "KK" pairs. cachNumber is 300
            // either way.
            if (cmdState == TaskType.Connect)
            {
                cachNumber = 300;
                audioDatawithPZNUL = 600;
            }

            // cachNumber/20 = 15 iterations, giving a 30-character leader.
            for (i = 0; i < cachNumber / 20; i++)
            {
                strCmd += "KK";
            }
            // A fixed hex block is placed between the leader and the command. As hex digits, it
            // goes through the 2-bit flag path.
            strCmd += "FF00FF00FF00FF00";

            strCmd += strCommand;

            for (i = 0; i < audioDatawithPZNUL / 20; i++)
            {
                strCmd += "KK";
            }

            // "K" maps to 0xFF in toByteArray, so the leader and trailer take the high-nibble path
            // below.
            byte[] data = toByteArray(strCmd);
            var strC_list = new List<byte[]>();

            if (data != null)
            {
                // Characters are consumed in pairs. An odd final character is dropped.
                for (i = 0; i < data.Length / 2; i++)
                {
                    byte cc1 = data[2 * i];
                    byte cc2 = data[2 * i + 1];
                    // Both bytes are hex digit values 0 to 15 here. Their 2-bit fields come out in
                    // the order c1, d1, a1, b1: the second digit first, low pair first. This
                    // equals reading the two-digit byte from its least significant pair. For
                    // example, "1E" gives flags 2, 3, 1, 0, the same order synth_cmdToQit produces
                    // for 0x1E.
                    byte a1 = (byte)(cc1 & 0x03);
                    byte b1 = (byte)((cc1 >> 2) & 0x03);
                    byte c1 = (byte)(cc2 & 0x03);
                    byte d1 = (byte)((cc2 >> 2) & 0x03);
                    byte e1 = (byte)((cc1 >> 4) & 0x0f);
                    byte f1 = (byte)((cc2 >> 4) & 0x0f);


                    if (f1 == 0 && e1 == 0)
                    {
                        byte[] buffData1 = getWaveBufferDataByFlag(a1, frequencyOutput);
                        byte[] buffData2 = getWaveBufferDataByFlag(b1, frequencyOutput);
                        byte[] buffData3 = getWaveBufferDataByFlag(c1, frequencyOutput);
                        byte[] buffData4 = getWaveBufferDataByFlag(d1, frequencyOutput);
                        strC_list.Add(buffData3);
                        strC_list.Add(buffData4);
                        strC_list.Add(buffData1);
                        strC_list.Add(buffData2);
                    }
                    else
                    {
                        // A non-hex character makes one or both high nibbles non-zero. OR-ing them
                        // gives 15 when a 'K' or other character mapping to 0xFF is present, and 7
                        // for a pair involving 'p' (0x7F) without such a character. That flag is
                        // emitted four times, keeping the chunk count at four per pair.
                        f1 = (byte)(f1 | e1);
                        var qdata = getWaveBufferDataByFlag(f1, frequencyOutput);
                        strC_list.Add(qdata);
                        strC_list.Add(qdata);
                        strC_list.Add(qdata);
                        strC_list.Add(qdata);
                    }
                }
            }

            var i_ptr = 0;
            var totalLen = 0;
            // The total length is summed first so the output can be allocated once and filled with
            // sequential copies.
            if (strC_list.Count > 0)
            {
                for (i = 0; i < strC_list.Count; i++)
                {
                    totalLen += strC_list.ElementAt(i).Length;
                }
                byte[] bufferData = new byte[totalLen];
                for (i = 0; i < strC_list.Count; i++)
                {
                    Array.Copy(strC_list.ElementAt(i), 0, bufferData, i_ptr, strC_list.ElementAt(i).Length);
                    i_ptr += strC_list.ElementAt(i).Length;
                }
                strC_list.Clear();
                strC_list = null;
                return bufferData;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each character to one byte: hex digits (case-insensitive) to 0 to 15, 'p' or 'P' to
        /// 0x7F, and anything else to 0xFF. Null or empty input returns null.
        /// </summary>
        private static byte[] toByteArray(string str)
        {
            char ch;
            int i = 0;
            if (str == null || str.Length == 0)
            {
                return null;
            }
            byte[] byteArray = new byte[str.Length];
            str = str.ToLower();
            for (i = 0; i < str.Length; i++)
            {
                ch = str.ElementAt(i);
                if (ch >= '0' && ch <= '9')
                {
                    byteArray[i] = (byte)(ch - '0');
                }
                else if (ch >= 'a' && ch <= 'f')
                {
                    byteArray[i] = (byte)(ch - 'a' + 10);
                }
                else if (ch == 'p')
                {
                    byteArray[i] = ((byte)0x7f);
                }
                else
                {
                    byteArray[i] = ((byte)0xff);
                }
            }

            return byteArray;
        }

        /// <summary>
        /// Picks the chunk table by output rate. Any rate other than 48000 or 24000 uses the 48K
        /// table.
        /// </summary>
        private static byte[] getWaveBufferDataByFlag(byte flag, int freqOutput)
        {
            switch (freqOutput)
            {
                case 48000:      
                    return getWaveBufferDataByFlag48K(flag);
                case 24000:
                    return getWaveBufferDataByFlag24K(flag);
            }
            return getWaveBufferDataByFlag48K(flag);
        }

        /// <summary>
        /// Builds a chunk for one flag: 4 zero bytes, then frames copies of audioDataNum1, then 4
        /// zero bytes, then frames copies of audioDataNum0. The chunk is repeated 10 times. Flag 7
        /// omits the leading zero block. Unlisted flags return null.
        /// </summary>
        private static byte[] getWaveBufferDataByFlag48K(byte flag)
        {
            int i = 0;
            int frames = 9;
            int frames_times = 10;
            int i_point = 0;
            byte[] dataBuffer, newBuffer, audioDataInit, audioDataNum1, audioDataNum0;
            audioDataInit = new byte[4];
            audioDataNum1 = new byte[] { 0xFF, 0x7F, 0x00, 0x80 };
            audioDataNum0 = new byte[] { 0x00, 0x80, 0xFF, 0x7F };
            // Swapping the two patterns inverts polarity. It does not change the lengths.
            if (waveDirection == 1)
            {
                audioDataNum1[0] = 0x00;
                audioDataNum1[1] = 0x80;
                audioDataNum1[2] = 0xFF;
                audioDataNum1[3] = 0x7F;
                audioDataNum0[0] = 0xFF;
                audioDataNum0[1] = 0x7F;
                audioDataNum0[2] = 0x00;
                audioDataNum0[3] = 0x80;
            }

            // Flags 0, 1, 2, 3 and 15 select 9, 7, 6, 5 and 11 repeats. For example, flag 0 gives
            // 8 + 36 + 36 = 80 bytes, or 800 after ×10, while flag 3 gives 48, or 480 after ×10.
            switch (flag)
            {
                case 0:
                    frames = 9;
                    break;
                case 1:
                    frames = 7;
                    break;
                case 2:
                    frames = 6;
                    break;
                case 3:
                    frames = 5;
                    break;
                case 15:
                    frames = 11;
                    break;
                case 7:
                    {
                        frames = 7;
                        i_point = 0;
                        // The allocated size has only one zero block. With frames 7, that is 4 +
                        // 28 + 28 = 60 bytes, or 600 after ×10.
                        dataBuffer = new byte[audioDataInit.Length + audioDataNum1.Length * frames + audioDataNum0.Length * frames];
                        for (i = 0; i < frames; i++)
                        {
                            Array.Copy(audioDataNum1, 0, dataBuffer, i_point, audioDataNum1.Length);
                            i_point += audioDataNum1.Length;
                        }
                        Array.Copy(audioDataInit, 0, dataBuffer, i_point, audioDataInit.Length);
                        i_point += audioDataInit.Length;
                        for (i = 0; i < frames; i++)
                        {
                            Array.Copy(audioDataNum0, 0, dataBuffer, i_point, audioDataNum0.Length);
                            i_point += audioDataNum0.Length;
                        }

                        i_point = 0;
                        newBuffer = new byte[dataBuffer.Length * frames_times];
                        for (i = 0; i < frames_times; i++)
                        {
                            Array.Copy(dataBuffer, 0, newBuffer, i_point, dataBuffer.Length);
                            i_point += dataBuffer.Length;
                        }

                        return newBuffer;
                    }
                default:
                    return null;
            }

            i_point = 0;
            // Sized for both zero blocks, so the copies below fill it exactly.
            dataBuffer = new byte[audioDataInit.Length * 2 + audioDataNum1.Length * frames + audioDataNum0.Length * frames];
            Array.Copy(audioDataInit, 0, dataBuffer, 0, audioDataInit.Length);
            i_point = audioDataInit.Length;
            for (i = 0; i < frames; i++)
            {
                Array.Copy(audioDataNum1, 0, dataBuffer, i_point, audioDataNum1.Length);
                i_point += audioDataNum1.Length;
            }
            Array.Copy(audioDataInit, 0, dataBuffer, i_point, audioDataInit.Length);
            i_point += audioDataInit.Length;
            for (i = 0; i < frames; i++)
            {
                Array.Copy(audioDataNum0, 0, dataBuffer, i_point, audioDataNum0.Length);
                i_point += audioDataNum0.Length;
            }

            i_point = 0;
            newBuffer = new byte[dataBuffer.Length * frames_times];
            for (i = 0; i < frames_times; i++)
            {
                Array.Copy(dataBuffer, 0, newBuffer, i_point, dataBuffer.Length);
                i_point += dataBuffer.Length;
            }

            return newBuffer;
        }

        /// <summary>
        /// Same layout as the 48K table with shorter runs. Flags 0, 1, 3, 15 and 7 select 4, 3, 2,
        /// 5 and 6 repeats with both zero blocks. Flag 2 uses 3 repeats and omits the leading zero
        /// block.
        /// </summary>
        private static byte[] getWaveBufferDataByFlag24K(byte flag)
        {
            int i = 0;
            int frames = 9;
            int frames_times = 10;
            int i_point = 0;
            byte[] dataBuffer, newBuffer, audioDataInit, audioDataNum1, audioDataNum0;

            audioDataInit = new byte[4];
            audioDataNum1 = new byte[] { 0xFF, 0x7F, 0x00, 0x80 };
            audioDataNum0 = new byte[] { 0x00, 0x80, 0xFF, 0x7F };
            if (waveDirection == 1)
            {
                audioDataNum1[0] = 0x00;
                audioDataNum1[1] = 0x80;
                audioDataNum1[2] = 0xFF;
                audioDataNum1[3] = 0x7F;
                audioDataNum0[0] = 0xFF;
                audioDataNum0[1] = 0x7F;
                audioDataNum0[2] = 0x00;
                audioDataNum0[3] = 0x80;
            }
            switch (flag)
            {
                case 2:
                    frames = 3;
                    i_point = 0;
                    // For flag 2: 4 + 12 + 12 = 28 bytes, or 280 after ×10.
                    dataBuffer = new byte[audioDataInit.Length + audioDataNum1.Length * frames + audioDataNum0.Length * frames];
                    for (i = 0; i < frames; i++)
                    {
                        Array.Copy(audioDataNum1, 0, dataBuffer, i_point, audioDataNum1.Length);
                        i_point += audioDataNum1.Length;
                    }
                    Array.Copy(audioDataInit, 0, dataBuffer, i_point, audioDataInit.Length);
                    i_point += audioDataInit.Length;
                    for (i = 0; i < frames; i++)
                    {
                        Array.Copy(audioDataNum0, 0, dataBuffer, i_point, audioDataNum0.Length);
                        i_point += audioDataNum0.Length;
                    }

                    i_point = 0;
                    newBuffer = new byte[dataBuffer.Length * frames_times];
                    for (i = 0; i < frames_times; i++)							//x10
                    {
                        Array.Copy(dataBuffer, 0, newBuffer, i_point, dataBuffer.Length);
                        i_point += dataBuffer.Length;
                    }

                    return newBuffer;
                case 0:
                    frames = 4;
                    break;
                case 1:
                    frames = 3;
                    break;
                case 3:
                    frames = 2;
                    break;
                case 15:
                    frames = 5;
                    break;
                case 7:
                    frames = 6;
                    break;
                default:
                    return null;
            }

            i_point = 0;

            // For example, flag 0 gives 8 + 16 + 16 = 40 bytes, or 400 after ×10.
            dataBuffer = new byte[audioDataInit.Length * 2 + audioDataNum1.Length * frames + audioDataNum0.Length * frames];

            Array.Copy(audioDataInit, 0, dataBuffer, 0, audioDataInit.Length);
            i_point = audioDataInit.Length;
            for (i = 0; i < frames; i++)
            {
                Array.Copy(audioDataNum1, 0, dataBuffer, i_point, audioDataNum1.Length);
                i_point += audioDataNum1.Length;
            }
            Array.Copy(audioDataInit, 0, dataBuffer, i_point, audioDataInit.Length);
            i_point += audioDataInit.Length;
            for (i = 0; i < frames; i++)
            {
                Array.Copy(audioDataNum0, 0, dataBuffer, i_point, audioDataNum0.Length);
                i_point += audioDataNum0.Length;
            }

            i_point = 0;
            newBuffer = new byte[dataBuffer.Length * frames_times];
            for (i = 0; i < frames_times; i++)
            {
                Array.Copy(dataBuffer, 0, newBuffer, i_point, dataBuffer.Length);
                i_point += dataBuffer.Length;
            }
            return newBuffer;
        }

        /// <summary>
        /// Decodes hex into bytes and splits each byte into four 2-bit codes. Each code plays 10
        /// periods of one of the kQIT_PERIOD_FREQ tones. The layout is 600 pause periods at 2000
        /// Hz, the handshake, the command, then 300 pause periods.
        /// </summary>
        public static byte[] synthesizeCommandString(string strCommand, int playbackFrequency, bool outputDirection, string outputWaveType) {
            // A string Base16Decode rejects yields null, and synth_cmdToQit then throws when it
            // reads the array's length.
            byte[] commandBytes = Base16Decode(strCommand);

            int packetGapPeriods = 600;
            int preambleAndPostamblePeriods = 300;
            int handshakePeriodDuration = 10;
            int headerCount = 3;

            // handshake (complete the handshake before any command is sent)
            byte[] handshakeBuffer = new byte[] { (byte)0xFF, (byte)0x00 };
            // Three copies of { 0xFF, 0x00 } make 6 bytes, which become 24 codes: 0xFF gives 3, 3,
            // 3, 3 and 0x00 gives 0, 0, 0, 0.
            byte[] handshake = new byte[handshakeBuffer.Length * headerCount];
            for (int i = 0; i < headerCount; i++)
            {
                Array.Copy(handshakeBuffer, 0, handshake, i * handshakeBuffer.Length, handshakeBuffer.Length);
            }
            byte[] qitHandshake = synth_cmdToQit(handshake);
            byte[] qitCommandBytes = synth_cmdToQit(commandBytes);

            // sound periods, i.e. waves of different frequencies which represent different flag values
            byte[] pausePeriod = synthesizeStereoWavePeriod(2000, playbackFrequency, outputDirection, outputWaveType);
            // The cache holds only the last combination of rate, direction and wave type. Any
            // change rebuilds all four tone chunks.
            if (WaveFrames.cachedFskChunk != null && WaveFrames.cachedFskChunk_freq == playbackFrequency && WaveFrames.cachedFskChunk_dir == outputDirection && WaveFrames.cachedFskChunk_type == outputWaveType) {
                ; // Use the cached FSK chunk
            }
            else {
                WaveFrames.cachedFskChunk = new byte[kQIT_PERIOD_FREQ.Length][];
                for (int i = 0; i < kQIT_PERIOD_FREQ.Length; i++) {
                    byte[] temp = synthesizeStereoWavePeriod(kQIT_PERIOD_FREQ[i], playbackFrequency, outputDirection, outputWaveType);
                    WaveFrames.cachedFskChunk[i] = new byte[temp.Length * handshakePeriodDuration];
                    for (int j = 0; j < handshakePeriodDuration; j++) {
                        Array.Copy(temp, 0, WaveFrames.cachedFskChunk[i], j * temp.Length, temp.Length);
                    }
                }
                WaveFrames.cachedFskChunk_freq = playbackFrequency;
                WaveFrames.cachedFskChunk_dir = outputDirection;
                WaveFrames.cachedFskChunk_type = outputWaveType;
            }

            // Size in frames: pause frames × 900, plus the summed code period lengths × 10, then ×
            // kFRAME_SIZE for bytes. Take 48000 Hz with square waves: the pause is 24 frames, and
            // the tones are 20, 16, 14 and 12 frames long. The pauses then total 21600 frames, and
            // the handshake totals 3·(4·12 + 4·20)·10 = 3840 frames.
            int commandBufferSize = pausePeriod.Length / kFRAME_SIZE
                * (packetGapPeriods + preambleAndPostamblePeriods)
                + (synth_qperiodLenSum(qitHandshake, playbackFrequency) + synth_qperiodLenSum(qitCommandBytes, playbackFrequency))
                * handshakePeriodDuration;
            // The copies below fit exactly only because synth_qperiodLenSum rounds
            // playbackFrequency/frequency the same way the period synthesizers do.
            byte[] commandBuffer = new byte[commandBufferSize * kFRAME_SIZE];

            int commandBufferPos = 0;
            // begin with packetGapPeriods
            for (int i = 0; i < packetGapPeriods; i++) {
                Array.Copy(pausePeriod, 0, commandBuffer, commandBufferPos, pausePeriod.Length);
                commandBufferPos += pausePeriod.Length;
            }
            // handshake
            for (int i = 0; i < qitHandshake.Length; i++) {
                // A code's value, 0 to 3, indexes the cached tone chunk directly.
                byte qitCode = qitHandshake[i];
                Array.Copy(WaveFrames.cachedFskChunk[qitCode], 0, commandBuffer, commandBufferPos, WaveFrames.cachedFskChunk[qitCode].Length);
                commandBufferPos += WaveFrames.cachedFskChunk[qitCode].Length;
            }
            // command bytes
            for (int i = 0; i < qitCommandBytes.Length; i++) {
                byte qitCode = qitCommandBytes[i];
                Array.Copy(WaveFrames.cachedFskChunk[qitCode], 0, commandBuffer, commandBufferPos, WaveFrames.cachedFskChunk[qitCode].Length);
                commandBufferPos += WaveFrames.cachedFskChunk[qitCode].Length;
            }
            // finish with preambleAndPostamblePeriods
            for (int i = 0; i < preambleAndPostamblePeriods; i++) {
                Array.Copy(pausePeriod, 0, commandBuffer, commandBufferPos, pausePeriod.Length);
                commandBufferPos += pausePeriod.Length;
            }

            return commandBuffer;
        }

        /// <summary>
        /// Repeats one synthesized period outputFrequency × 2.5 times. For example, 2000 Hz at
        /// 48000 gives 5000 periods of 24 frames each, which is 240000 bytes or 2.5 s. When the
        /// rate is not a multiple of the frequency, rounding the period length makes the duration
        /// approximate.
        /// </summary>
        public static byte[] makePowerWaveBuffer2(int outputSamplingRate, int outputFrequency, bool outputDirection, string type)
        {
            double seconds = 2.5;
            // Truncates to whole periods. For example, 2205 Hz gives 5512.
            int periods = (int) (outputFrequency * seconds);
            byte[] onePeriod = synthesizeStereoWavePeriod(outputFrequency, outputSamplingRate, outputDirection, type);

            int len = onePeriod.Length;
            byte[] buffer = new byte[len * periods];
            for (int i = 0; i < periods; i++)
            {
                Array.Copy(onePeriod, 0, buffer, i * len, len);
            }
            return buffer;
        }

        /// <summary>
        /// Two hex characters per byte, in either letter case, high nibble first. For example, "1e"
        /// gives 0x1E. Odd length or any non-hex character returns null, and an empty string gives
        /// an empty array.
        /// </summary>
        private static byte[] Base16Decode( string encodedString)
        {
            if (encodedString.Length % 2 != 0)
            {
                return null;
            }
            char[] chars = encodedString.ToCharArray( );
            byte[] data = new byte[encodedString.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                char c = chars[i * 2];
                byte hi, lo;
                if ('0' <= c && c <= '9')
                {
                    hi = (byte) (c - '0');
                }
                else if ('A' <= c && c <= 'F')
                {
                    hi = (byte) (c - 'A' + 10);
                }
                else if ('a' <= c && c <= 'f')
                {
                    hi = (byte) (c - 'a' + 10);
                }
                else {
                    return null;
                }
                byte resByte = (byte) (hi << 4);
                c = chars[i*2 + 1];
                if ('0' <= c && c <= '9')
                {
                    lo = (byte) (c - '0');
                }
                else if ('A' <= c && c <= 'F')
                {
                    lo = (byte) (c - 'A' + 10);
                }
                else if ('a' <= c && c <= 'f')
                {
                    lo = (byte) (c - 'a' + 10);
                }
                else {
                    return null;
                }
                resByte += lo;
                data[i] = resByte;
            }
            return data;
        }

        private static byte[] synthesizeStereoWavePeriod(int waveFrequency, int samplingRate, bool direction, string type)
        {
            // Only the exact, case-sensitive "X" selects a sine wave. Every other value gives a
            // square wave.
            if (type.Equals("X"))
            {
                return synthesizeStereoSineWavePeriod(waveFrequency, samplingRate, direction);
            }
            return synthesizeStereoSquareWavePeriod(waveFrequency, samplingRate, direction);
        }

        /// <summary>
        /// Builds one period as 2-byte stereo frames: a mid-level frame, then frames with the left
        /// channel high and the right low, another mid-level frame, then the mirror image. This
        /// drives the channels in antiphase. The period needs at least 2 frames; with fewer, the
        /// silence copies exceed the array and Array.Copy throws an ArgumentException.
        /// </summary>
        private static byte[] synthesizeStereoSquareWavePeriod(int squareWaveFrequency, int playbackFrequency,
            bool outputDirection)
        {
            if (squareWaveFrequency <= 0 || playbackFrequency <= 0)
            {
                throw new ArgumentException();
            }
            // Frame count is the rounded rate/frequency. For example, 48000/2000 gives 24, split
            // as 1 + 11 + 1 + 11.
            int finalFrameCount = (int)Math.Round(((double)playbackFrequency) / squareWaveFrequency);
            int halfFrameCount = finalFrameCount / 2;
            // An odd count adds its spare frame to the left half. For example, 44100/3000 rounds
            // to 15, which splits as 1 + 7 + 1 + 6.
            int numFramesLeftChannel = halfFrameCount - 1 + finalFrameCount % 2; // Can be shorter due to rounding
            int numFramesRightChannel = halfFrameCount - 1;
            byte byteFull = 0xff;
            byte byteMid = 0x80;
            byte byteSmall = 1;
            int samplesPerFrame = WaveFrames.kFRAME_SIZE;

            byte[] halfSilence = new byte[] { byteMid, byteMid };
            byte[] leftChannelHighFrame = new byte[] { byteFull, byteSmall };
            byte[] rightChannelHighFrame = new byte[] { byteSmall, byteFull };
            // Swapping the high frames exchanges which channel leads, without changing the
            // lengths.
            if (outputDirection)
            {
                // output direction reversed --> swap frames
                byte[] swap = leftChannelHighFrame;
                leftChannelHighFrame = rightChannelHighFrame;
                rightChannelHighFrame = swap;
            }
            byte[] squareWavePeriod = new byte[finalFrameCount * samplesPerFrame];
            int offset = 0;
            Array.Copy(halfSilence, 0, squareWavePeriod, offset, samplesPerFrame);
            offset += samplesPerFrame;
            for (int i = 0; i < numFramesLeftChannel; ++i)
            {
                Array.Copy(leftChannelHighFrame, 0, squareWavePeriod, offset, samplesPerFrame);
                offset += samplesPerFrame;
            }
            Array.Copy(halfSilence, 0, squareWavePeriod, offset, samplesPerFrame);
            offset += samplesPerFrame;
            for (int i = 0; i < numFramesRightChannel; ++i)
            {
                Array.Copy(rightChannelHighFrame, 0, squareWavePeriod, offset, samplesPerFrame);
                offset += samplesPerFrame;
            }
            return squareWavePeriod;
        }

        /// <summary>
        /// Samples one sine period into the same frame count the square version uses. One channel
        /// gets 127·sin + 128 and the other gets its mirror, 255 minus that value. outputDirection
        /// chooses which channel is which.
        /// </summary>
        private static byte[] synthesizeStereoSineWavePeriod(int sineWaveFrequency, int playbackFrequency,
            bool outputDirection)
        {
            if (sineWaveFrequency <= 0 || playbackFrequency <= 0)
            {
                throw new ArgumentException();
            }
            int finalFrameCount = (int)Math.Round(((double)playbackFrequency) / sineWaveFrequency);
            if (finalFrameCount < 2)
            {
                throw new ArgumentException("playback sampling rate (" + playbackFrequency + ") too low, " +
                    "synthesized wave frequency (" + sineWaveFrequency + ") too high");
            }
            int samplesPerFrame = WaveFrames.kFRAME_SIZE;
            byte[] squareWavePeriod = new byte[finalFrameCount * samplesPerFrame];
            for (int i = 0; i < finalFrameCount; ++i)
            {
                // Sampling at mid-frame (i + 0.5) keeps the values symmetric. With 4 frames, frame
                // 0 gives 217 and 38, and frame 2 gives 38 and 217.
                double phase = 2 * Math.PI * (i + 0.5) / finalFrameCount;
                double bigValue = 127 * Math.Sin(phase) + 128;
                // The cast truncates, so values stay within 1 to 255.
                byte byteBig = (byte)bigValue;
                byte byteSmall = (byte)(255 - byteBig);

                squareWavePeriod[i * samplesPerFrame] = outputDirection ? byteSmall : byteBig;
                squareWavePeriod[i * samplesPerFrame + 1] = outputDirection ? byteBig : byteSmall;
            }
            return squareWavePeriod;
        }

        /// <summary>
        /// Total length in frames of the code sequence, using the same rounding as the period
        /// synthesizers. Codes must be 0 to 3. For example, at 48000 Hz the handshake's 24 codes
        /// sum to 384 frames.
        /// </summary>
        private static int synth_qperiodLenSum(byte[] qitString, int playbackFrequency)
        {
            int[] qitLens = new int[kQIT_PERIOD_FREQ.Length];
            for (int i = 0; i < kQIT_PERIOD_FREQ.Length; i++)
            {
                qitLens[i] = (int)Math.Round(((double)playbackFrequency) / kQIT_PERIOD_FREQ[i]);
            }
            int len = 0;
            for (int i = 0; i < qitString.Length; i++)
            {
                len += qitLens[qitString[i]];
            }
            return len;
        }

        /// <summary>
        /// Expands each byte into four 2-bit codes, least significant pair first. For example, 0x1E
        /// becomes 2, 3, 1, 0. An empty input gives an empty array.
        /// </summary>
        private static byte[] synth_cmdToQit(byte[] command_string)
        {
            byte[] qbuf = new byte[4 * command_string.Length];
            int qit_index = 0;
            for (int i = 0; i < command_string.Length; i++)
            {
                byte command_byte = command_string[i];
                for (int j = 0; j < 4; j++)
                {
                    byte qit_code = (byte) ((command_byte >> (j * 2)) & 3);
                    qbuf[qit_index] = qit_code;
                    qit_index++;
                }
            }
            return qbuf;
        }

        /// <summary>
        /// Bytes per stereo frame: one 8-bit sample for each channel.
        /// </summary>
        static readonly int kFRAME_SIZE = 2;
        /// <summary>
        /// Tone frequency in Hz for each 2-bit code, indexed by code value.
        /// </summary>
        static readonly int[] kQIT_PERIOD_FREQ = new int[] { 2400, 3000, 3400, 4000 };

    }
}
