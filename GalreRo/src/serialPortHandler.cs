using System;
using System.IO.Ports;
using System.Timers;
using System.Threading;
using System.Text;


namespace GalreRo
{
    public class serialPortHandler
    {
        #region Globals 
        private FenviLin.SharedUnits shared;
        private msgGlobals mglobals {get{ return shared.mglobals; }}
        private msgBase mbase {get { return shared.mbase; }}
        private obbebex915DLLBase dll {get { return shared.dll; }}
        private serialPortHandler sph {get { return shared.sph; }}
        private commonCode cC {get { return shared.cC; }}
        bool foundACK = false;
        bool foundNAK = false;
        bool serialTimeout = false;
        String sigStr = null;

        internal byte[] msgBufferPublic = null;
        internal byte[] msgBufferPrivateCard = null;
        internal byte[] msgBufferPrivatePIN = null;
        internal System.Timers.Timer NoDataAtPort = new System.Timers.Timer(4000);
        internal SerialPort commPort = new SerialPort();
        internal bool usecommobject = true;
        internal int s01Count = 0;


        internal string[] mastrSpecialChars2 = { "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "0C",
            "CR", "SO", "SI", "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SB", "ESC","FS", "GS", "RS", "US" };

        bool bBackSlash = false;
        #endregion
        #region Public Methods

        public void setupParms(FenviLin.SharedUnits s){ shared = s; }


        #endregion
        #region Private Methods ==================================================================================                                                                                  
        #region SerialDataHandler
        internal void SerialDataHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort commPort = (SerialPort)sender;
            int numBytes = 0;
            byte bData = 0;
            numBytes = ReadByte(ref bData);
            cC.Log("DORMEVEX Found " + bData.ToString("X2"));
            if (numBytes > 0)
            {
                cC.Log("b=" + bData + ",numbytes=" + commPort.BytesToRead);
                switch (bData)
                {
                    case 2:
                        cC.Log("Found STX");
                        string strHeader = GetMessageHeader(ref bData);
                        cC.Log("b=" + bData + ",headerlength=" + strHeader.Length+ "header=" + strHeader);

                        ParseAndStoreMessage(strHeader);

                        break;

                    case 6:
                        cC.Log("Found ACK");
                        foundACK = true;
                        break;

                    case 21:
                        cC.Log("Found NAK");
                        foundNAK = true;
                        break;
                    case 4:
                        Array.Resize<byte>(ref msgBufferPrivatePIN, 1);
                        msgBufferPrivatePIN[0] = 4;
                        Array.Resize<byte>(ref msgBufferPrivateCard, 1);
                        msgBufferPrivateCard[0] = 4;
                        cC.Log("DORMEVEX: Stored data in msgBufferPrivatePIN and msgBufferPrivateCard");
                        mglobals.bufferCountPrivateCard = 1;
                        mglobals.bufferCountPrivatePIN = 1;

                        cC.Log("PIN data = EOT");

                        break;

                    default:
                        cC.Log("Found Default = " + bData);
                        break;

                }
            }
        }
        #endregion

        #region CommDataHandler
        internal void CommDataHandler()
        {
            int numBytes = 0;
            byte bData = 0;
            numBytes = ReadByte(ref bData);
            cC.Log("ReadBytes=" + numBytes);
            if (mbase.isPortTCPWithPrefixBytes)
            {
                numBytes = ReadByte(ref bData);
                numBytes = ReadByte(ref bData);
            }
            if (numBytes > 0)
            {
                switch (bData)
                {
                    case 2:
                        cC.Log("Found STX");
                        string strHeader = GetMessageHeader(ref bData);
                        cC.Log("b=" + bData + ",headerlength=" + strHeader.Length + "header=" + strHeader);

                        ParseAndStoreMessage(strHeader);

                        break;

                    case 6:
                        cC.Log("Found ACK");
                        foundACK = true;
                        break;

                    case 21:
                        cC.Log("Found NAK");
                        foundNAK = true;
                        break;
                    case 4:
                        Array.Resize<byte>(ref msgBufferPrivatePIN, 1);
                        msgBufferPrivatePIN[0] = 4;
                        Array.Resize<byte>(ref msgBufferPrivateCard, 1);
                        msgBufferPrivateCard[0] = 4;
                        cC.Log("DORMEVEX: Stored data in msgBufferPIN and msgBufferPrivateCard");
                        mglobals.bufferCountPrivateCard = 1;
                        mglobals.bufferCountPrivatePIN = 1;

                        cC.Log("PIN or Card data = EOT");

                        break;

                    default:
                        cC.Log("Found Default = " + bData);
                        break;


                }
            }
        }
        #endregion

        #region SendAndWait

        /// <summary>
        /// Send and Wait will send and then wait for a ACK or NAK.  It will retry a second time if it recieved a TIMEOUT.
        /// </summary>
        /// <param name="strOpCode"></param>
        /// <param name="strData"></param>
        /// <returns></returns>
        internal obbebex915DLLBase.obbebex915ErrorType SendAndWait(string strOpCode, string strData)
        {
            obbebex915DLLBase.obbebex915ErrorType operationResult = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            if (!mbase.isPortOpen) { return obbebex915DLLBase.obbebex915ErrorType.PORT_OPEN_FAILURE; }
            cC.Log("Send and Wait: " + strOpCode);

            for (int i = 0; i < 2; i++)
            {
                serialTimeout = false;
                operationResult = SendNoWait(strOpCode, strData);
                cC.Log("Send and Wait Result: " + operationResult);
                if (operationResult == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    var myDelegate = new System.Timers.ElapsedEventHandler(NoRxData);

                    NoDataAtPort.Elapsed -= myDelegate; // removes a delegate if it already exists
                    NoDataAtPort.Elapsed += myDelegate; // resets timer callback

                    NoDataAtPort.Enabled = true; // enables the timer
                    operationResult = WaitForACKNAK(); // will return when ACK is found or timeout
                    NoDataAtPort.Enabled = false; // disables the timer
                    NoDataAtPort.Elapsed -= myDelegate; // removes delegate
                }
                NoDataAtPort.Enabled = false;
                if (foundACK) { break; }
                Thread.Sleep(200);
            }
            return operationResult;

        }
        #endregion

        #region SendByteArrayAndWait

        internal obbebex915DLLBase.obbebex915ErrorType SendByteArrayAndWait(byte[] DataToSend)
        {
            obbebex915DLLBase.obbebex915ErrorType operationResult = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            if (!mbase.isPortOpen) { return obbebex915DLLBase.obbebex915ErrorType.PORT_OPEN_FAILURE; }
            cC.Log("Send Byte Array and Wait...");
            for (int i = 0; i < 2; i++)
            {
                serialTimeout = false;
                operationResult = SendByteArrayNoWait(DataToSend);
                cC.Log("Send and Wait Result: " + operationResult);
                if (operationResult == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    var myDelegate = new System.Timers.ElapsedEventHandler(NoRxData);

                    NoDataAtPort.Elapsed -= myDelegate; // removes a delegate if it already exists
                    NoDataAtPort.Elapsed += myDelegate; // resets timer callback

                    NoDataAtPort.Enabled = true; // enables the timer
                    operationResult = WaitForACKNAK(); // will return when ACK is found or timeout
                    NoDataAtPort.Enabled = false; // disables the timer
                    NoDataAtPort.Elapsed -= myDelegate; // removes delegate
                }
                NoDataAtPort.Enabled = false; // disables the timer
                if (foundACK) { break; }
                Thread.Sleep(200);
            }
            return operationResult;

        }
        #endregion

        #region NoRxData

        /// <summary>
        /// Called when the timer has expired reguardless if a response has been received or not.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NoRxData(object sender, ElapsedEventArgs e)
        {
            serialTimeout = true;
        }
        #endregion

        #region ReadByte

        private int ReadByte(ref byte b)
        {
            int numBytes = 0;
            byte[] temp = new byte[1];
            try
            {
                temp[0] = 0;
                if (usecommobject)
                {
                    if (mbase.comobj.BytesToGet() > 0)
                    {
                        temp[0] = mbase.comobj.GetByte();
                        numBytes = 1;
                    }
                }
                else
                {
                    if (commPort.BytesToRead > 0)
                    {
                        numBytes = commPort.Read(temp, 0, 1);
                    }
                }
                if (numBytes > 0)
                {
                    b = temp[0];
                }
            }
            catch
            {
                numBytes = -1;
            }
            return numBytes;
        }

        private int ReadByteWait(ref byte b)
        {
            int numBytes = ReadByte(ref b);
            for (int numtries = 0; numBytes == 0 && numtries <= 30; numtries++)
            {
                Thread.Sleep(100);
                numBytes = ReadByte(ref b);
            }
            return numBytes;
        }
        #endregion

        #region GetMessageHeader        
        private string GetMessageHeader(ref byte b)
        {
            const int HEADER_LEN = 3;
            int numBytes = 0;
            string headerString = string.Empty;

            int bytesRead = 0;
            string results = string.Empty;

            numBytes = 1; // already got <STX>, so headerlen count starts at 1
            headerString = System.Convert.ToChar(b).ToString();
            while (numBytes < HEADER_LEN+1)
            {
                bytesRead = ReadByteWait(ref b);
                if (bytesRead > 0)
                {
                    numBytes++;
                    results += System.Convert.ToChar(b);
                    cC.Log("Header = " + results);
                }
                else break;
            }
            return results;
        }
        #endregion

        #region ParseAndStoreMessage
        private void ParseAndStoreMessage(string header)
        {
            byte lengthChar1 = 0;
            byte lengthChar2 = 0;
            int bytesRead = 0;
            int len = 0;

            switch (header)
            {
                case "C31":
                case "C33":
                case "C34":
                case "C36":
                case "S02":
                    cC.Log("Binary: " + header);
                    ProcessBINARYFrame(header);
                    break;;

                case "U01":
                    lengthChar1 = 0;
                    lengthChar2 = 0;
                    bytesRead = ReadByteWait(ref lengthChar1);
                    bytesRead = ReadByteWait(ref lengthChar2);
                    len = (lengthChar1 * 256) + lengthChar2;
                    string strMessageEMV = string.Empty;
                    if (len > 0)
                    {
                        len += 2;
                    }
                    while (len > 0)
                    {
                        bytesRead = ReadByteWait(ref lengthChar1);
                        if (bytesRead > 0)
                        {
                            strMessageEMV += System.Convert.ToChar(lengthChar1);
                            len--;
                        }
                        else return;
                    }
                    mglobals.msgBufferPrivateEMV = StrToBA(strMessageEMV);
                    mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;
                    cC.Log("DORMEVEX: Stored data in msgBufferPrivateEMV");
                    SendACK(20);
                    break;

                default:
                    cC.Log("Ascii: " + header);
                    if (header.Contains(System.Convert.ToChar((byte)0x03).ToString()))
                    {
                        int etxIndex = header.IndexOf(System.Convert.ToChar((byte)0x03).ToString());
                        cC.Log("ETX in header: " + header);
                        byte b = 0;
                        int numBytes = ReadByte(ref b);
                        SendACK(1);
                        Array.Resize<byte>(ref msgBufferPublic, 2);
                        msgBufferPublic[0] = (byte)System.Convert.ToChar(header.Substring(0, 1));
                        msgBufferPublic[1] = (byte)System.Convert.ToChar(header.Substring(1, 1));
                        mglobals.bufferCountPublic = 2;

                        Array.Resize<byte>(ref mglobals.msgBufferPrivateEMV, 2);
                        mglobals.msgBufferPrivateEMV[0] = (byte)System.Convert.ToChar(header.Substring(0, 1));
                        mglobals.msgBufferPrivateEMV[1] = (byte)System.Convert.ToChar(header.Substring(1, 1));
                        mglobals.bufferCountPrivateEMV = 2;
                        cC.Log("DORMEVEX: Stored data in msgBufferPublic and msgBufferPrivateEMV");
                        if (header.Contains("02") || header.Contains("03"))
                    {
                        Array.Resize<byte>(ref msgBufferPrivateCard, 2);
                        msgBufferPrivateCard[0] = (byte)System.Convert.ToChar(header.Substring(0, 1));
                        msgBufferPrivateCard[1] = (byte)System.Convert.ToChar(header.Substring(1, 1));
                        mglobals.bufferCountPrivateCard = 2;

                        Array.Resize<byte>(ref msgBufferPrivatePIN, 2);
                        msgBufferPrivatePIN[0] = (byte)System.Convert.ToChar(header.Substring(0, 1));
                        msgBufferPrivatePIN[1] = (byte)System.Convert.ToChar(header.Substring(1, 1));
                        mglobals.bufferCountPrivatePIN = 2;
                            cC.Log("DORMEVEX: Stored data in msgBufferPrivateCard and msgBufferPIN");
                    }
                }
                    else
                {
                    ProcessASCIIFrame(header);
                }
                break;
            }
        }
        #endregion

        #region SendACK

        private void SendACK(int debugval)
        {
            string sACK = System.Convert.ToChar((byte)0x06).ToString();
            byte[] ACK = StrToBA(sACK);
            if (mbase.isPortTCPWithPrefixBytes) { ACK = PrefixBytes(ACK); }
            try
            {
                if (usecommobject)
                    mbase.comobj.Send(ACK);
                else
                    commPort.Write(ACK, 0, ACK.Length);
                cC.Log("Sent ACK:" + debugval);
            }
            catch
            {
                cC.Log("Error Sending ACK");
                return;
            }
        }
        #endregion

        #region SendNoWait
        internal obbebex915DLLBase.obbebex915ErrorType SendNoWait(string strOpCode, string strData)
        {
            string strToSend = string.Empty;
            byte[] DataToSend = null;
            if (mbase.isPortOpen)
            {
                cC.Log("Send no Wait: " + strOpCode);
                strToSend = strOpCode + strData;

                DataToSend = StrToBA(strToSend);

                return SendByteArrayNoWait(DataToSend);
            }
            else
            {
                return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }
        }
        #endregion

        #region SendByteArrayNoWait

        internal obbebex915DLLBase.obbebex915ErrorType SendByteArrayNoWait(byte[] DataToSend)
        {

            if (mbase.isPortOpen)
            {
                foundACK = false;
                foundNAK = false;
                mglobals.bufferCountPublic = 0;
                msgBufferPublic = null;
                cC.Log("Send ByteArray no Wait...");
                if (DataToSend == null)
                {
                    cC.Log("DatToSend is NULL!");
                    return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
                }
                cC.Log( BAtoHexStr(DataToSend));

                if (DataToSend[0] != 0x02)
                {
                    byte lrc;
                    byte[] newBuffer = new byte[DataToSend.Length + 2];
                    newBuffer[0] = 0x02;
                    Array.Copy(DataToSend, 0, newBuffer, 1, DataToSend.Length);
                    newBuffer[DataToSend.Length + 1] = 0x03;
                    Array.Resize<byte>(ref DataToSend, DataToSend.Length + 2);
                    Array.Copy(newBuffer, 0, DataToSend, 0, newBuffer.Length);

                    lrc = ComputeLRCSend(DataToSend);
                    Array.Resize<byte>(ref DataToSend, DataToSend.Length + 1);
                    DataToSend[DataToSend.Length - 1] = lrc;
                }
                if (mbase.isPortTCPWithPrefixBytes) { DataToSend = PrefixBytes(DataToSend); }

                if (dll.LIB_TYPE == "MX")
                {
                    Thread.Sleep(150);
                }
                else
                {
                    Thread.Sleep(500);
                }
                try
                {
                    if (usecommobject)

                        mbase.comobj.Send(DataToSend);
                    else
                        commPort.Write(DataToSend, 0, DataToSend.Length);

                    return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

                }
                catch
                {
#if DEBUG
                    cC.Log("Error Sending " + DataToSend);
#endif
                    return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
                }
            }
            else
            {
                return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }

        }

        #endregion

        #region WaitForACKNAK

        /// <summary>
        /// WaitForACKNAK will return when either an ACK or NAK is returned or when time out has occurred
        /// </summary>
        /// <returns></returns>
        private obbebex915DLLBase.obbebex915ErrorType WaitForACKNAK()
        {
            cC.Log("Wait for ACK/NAK");
            do
            {
                Thread.Sleep(100);
            } while (!foundACK && !foundNAK && !serialTimeout);

            if (foundACK)
            {
                cC.Log("Found ACK1");
                return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            }
            if (foundNAK)
            {
                cC.Log("Found NAK1");
                return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }
            if (serialTimeout)
            {
                cC.Log("Found TIMEOUT");
                return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_TIMEOUT;
            }
            cC.Log("Found NOTHING");
            return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
        }
        #endregion

        #region ProcessASCIIFrame

        private void ProcessASCIIFrame(string header)
        {
            bool frameComplete = false;
            int numBytes;
            int cbytes = 4; //na ready read 4 bytes
            bool checkLRC = false;
            byte b=0;
            string inDataStream = header;
            int numtries = 0;
            cC.Log("ProcessASCIIFrame()");
            while (!frameComplete)
            {
                numBytes = ReadByte(ref b);
                if (numBytes > 0)
                {
                    cbytes++;
                    inDataStream += System.Convert.ToChar(b);
                    if (checkLRC== true)
                    {
                        frameComplete = true;
                        SendACK(2);
                        cC.Log("at end, header=" + header);
                        if (header == "S01")
                        {
                            s01Count++;
                            if (s01Count == 1)
                            {
                                msgBufferPublic = StrToBA(inDataStream);
                                mglobals.bufferCountPublic = inDataStream.Length;
                                cC.Log("Got S01 header: " + inDataStream);
                                cC.Log("DORMEVEX: Stored data in msgBufferPublic");
                            }
                        }
                        else if (header == "00;" || header == "81.")
                        {
                            s01Count = 0;
                            msgBufferPrivateCard = StrToBA(inDataStream);
                            mglobals.bufferCountPrivateCard = msgBufferPrivateCard.Length;
                            cC.Log("DORMEVEX: Stored data in msgBufferPrivateCard");
                            cC.Log("Card data length = " + inDataStream.Length);
                        }
                        else if (header == "U00")
                        {
                            s01Count = 0;
                            mglobals.msgBufferPrivateEMV = StrToBA(inDataStream);
                            mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;
                            cC.Log("DORMEVEX: Stored data in msgBufferPrivateEMV");

                        }
                        else if (inDataStream.StartsWith("73."))
                        {
                            s01Count = 0;
                            if ((inDataStream.Length >=4) && (inDataStream.Length <=6)) // cancel PIN
                            {
                                cC.Log("Short PIN data length = " + inDataStream.Length);
                                string tempstr = inDataStream.Substring(3, 1);
                                if (tempstr == "\x04")
                                {
                                    Array.Resize<byte>(ref msgBufferPrivatePIN, 1);
                                    msgBufferPrivatePIN[0] = 4;

                                    cC.Log("DORMEVEX: Stored data in msgBufferPrivatePIN");
                                    mglobals.bufferCountPrivatePIN = 1;
                                }
                                else
                                {
                                    msgBufferPrivatePIN = StrToBA(inDataStream);
                                    cC.Log("DORMEVEX: Stored data in msgBufferPrivatePIN");
                                    mglobals.bufferCountPrivatePIN = msgBufferPrivatePIN.Length;
                                }
                            }
                            else // regular PIN
                            {
                                msgBufferPrivatePIN = StrToBA(inDataStream);
                                mglobals.bufferCountPrivatePIN = msgBufferPrivatePIN.Length;
                                cC.Log("DORMEVEX: Stored data in msgBufferPrivatePIN");
                                cC.Log("PIN data length = " + inDataStream.Length);
                            }
                        }
                        else if (inDataStream.StartsWith("71.") || inDataStream.StartsWith("710") || inDataStream.StartsWith("711"))
                        {
                            s01Count = 0;
                            msgBufferPrivatePIN = StrToBA(inDataStream);
                            mglobals.bufferCountPrivatePIN = msgBufferPrivatePIN.Length;
                            cC.Log("EXTENDED PIN data length = " + inDataStream.Length);
                        }
                        else if (mbase.xactFormData.enterPINForm != null && inDataStream.Contains(mbase.xactFormData.enterPINForm))
                        {
                            s01Count = 0;
                            msgBufferPrivatePIN = StrToBA(inDataStream);
                            mglobals.bufferCountPrivatePIN = msgBufferPrivatePIN.Length;
                            cC.Log("DORMEVEX: Stored data in msgBufferPrivatePIN");
                            cC.Log("PIN data length = " + inDataStream.Length);

                        }
                        else
                        {

                            s01Count = 0;
                            if (mglobals.SwipeTapManualSent == true)
                            {
                                mglobals.SwipeTapManualSent = false;
                                msgBufferPrivateCard = StrToBA(inDataStream, false);
                                mglobals.bufferCountPrivateCard = msgBufferPrivateCard.Length;
                                cC.Log("DORMEVEX: Stored data in msgBufferPrivateCard");
                                cC.Log("Private length = " + msgBufferPrivateCard.Length);
                            }
                            else
                            {
                                msgBufferPublic = StrToBA(inDataStream);
                                cC.Log("DORMEVEX: Stored data in msgBufferPublic");
                                if (msgBufferPublic == null) mglobals.bufferCountPublic = 0;
                                else
                                {
                                    mglobals.bufferCountPublic = msgBufferPublic.Length;
                                }
                                cC.Log("Public = " + ParseMessageBufferASCII(msgBufferPublic));
                            }
                        }
                    }
                    else
                    {
                        if (b ==(byte)0x03)
                        {
                            cC.Log("ETX, header=" + header + ", length=" + inDataStream.Length);
                            checkLRC = true;
                        }
                    }
                }
                else
                {
                    if (numtries++ > 30) break;
                    Thread.Sleep(100);

                }
            }
            if ((s01Count <= 1) && (shared.mbase._formAgentEventHandler != null))
            {
                if (inDataStream.StartsWith("S01"))
                {
                    shared.mbase._formAgentEventHandler(StrToBA(inDataStream));
                    cC.Log("DORMEVEX: Stored data in inDataStream and sent to FA");
                }
                else if (inDataStream.StartsWith("XEVT"))
                {
                    shared.mbase._formAgentEventHandler(msgBufferPublic);
                    cC.Log("DORMEVEX: Stored data in msgBufferPublic and sent to FA");
                }
            }
        }
        #endregion

        #region ProcessBINARYFrame
        private void ProcessBINARYFrame(string header)
        {

            bool frameComplete = false;
            int numBytes;
            int cbytes = 4; //na ready read 4 bytes
            bool notAck = false;
            string inDataStream = header;
            int length = 0;
            int adjusted_len = 8;
            byte b=0;
            cC.Log("In ProcessBINARYFrame()");
            // Determine length
           s01Count = 0;
            if (header == "S02")
            {
                // Total length, + STX + LRC + ETX in header
                adjusted_len = 9;
            }
            while (!frameComplete)
            {
                if (!notAck)
                {

                    if (cbytes < adjusted_len)
                    {

                        numBytes = ReadByteWait(ref b);
                        if (numBytes > 0)
                        {
                            cbytes++;
                            inDataStream += System.Convert.ToChar(b);
                            if (b == (byte)0x03 && (header == "S02" || inDataStream.Length < 6))
                            {
                                cC.Log("ETX, header=" + header + ", length=" + inDataStream.Length);
                                SendACK(9);
                                if (header == "S02")
                                {
                                }
                                else if (header == "C31" || header == "C33" || header == "C34" || header == "C36")
                                {
                                    mglobals.msgBufferPrivateEMV = StrToBA(inDataStream);
                                    mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;
                                    cC.Log("DORMEVEX: Stored data in msgBufferPrivateEMV");
                                    msgBufferPublic = StrToBA(inDataStream.Substring(0, 5));
                                    mglobals.bufferCountPublic = msgBufferPublic.Length;
                                    cC.Log("EMV header: " + inDataStream.Substring(0, 5));
                                }
                                else
                                {
                                    if (mglobals.SwipeTapManualSent == true)
                                    {
                                        mglobals.SwipeTapManualSent = false;
                                        mglobals.msgBufferPrivateEMV = StrToBA(inDataStream);
                                        mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;
                                        cC.Log("DORMEVEX: Stored data in msgBufferPrivateEMV");
                                        cC.Log("public length: " + msgBufferPublic.Length.ToString());
                                    }
                                    else
                                    {
                                        msgBufferPublic = StrToBA(inDataStream);
                                        cC.Log("DORMEVEX: Stored data in msgBufferPublic");
                                        mglobals.bufferCountPublic = msgBufferPublic.Length;
                                    }
                                    cC.Log("public length: " + msgBufferPublic.Length.ToString());
                                }
                                return;
                            }
                        }
                        else return;
                    }
                    else
                    {
                        if (header == "S02")
                        {
                            length = System.Convert.ToInt16(inDataStream.Substring(4, 4));
                        }
                        else
                        {
                            length = System.Convert.ToByte(System.Convert.ToChar(inDataStream.Substring(5, 1))) * 256;
                            length += System.Convert.ToByte(System.Convert.ToChar(inDataStream.Substring(6, 1)));
                        }
                        notAck = true;
                        cC.Log("calc len: " + length);
                    }
                }
                else
                {
                    while (cbytes < length + adjusted_len + 2)
                    {
                        numBytes = ReadByteWait(ref b);
                        if (numBytes > 0)
                        {
                            cbytes++;
                            inDataStream += System.Convert.ToChar(b);
                        }
                        else return;
                    }
                    frameComplete = true;
                    SendACK(9);
                    cC.Log("found Len: " + inDataStream.Length);
                    if (header == "S02")
                    {
                        cC.Log("S02 data: " + inDataStream);
                        sigStr += inDataStream;
                        cC.Log("DORMEVEX Sig header:" + inDataStream.Substring(0, 4));
                        cC.Log("DORMEVEX sigStr Len (" + sigStr.Length + ") sigStr: " + sigStr);
                        mglobals.bufferCountPublicSig = sigStr.Length;

                        cC.Log("S02 accum Length: " + mglobals.bufferCountPublicSig);
                        if (inDataStream.Substring(0, 4) == "S02N")
                        {

                            msgBufferPublic = StrToBA(sigStr, false);
                            cC.Log("DORMEVEX: Stored data in msgBufferPublic");
                            mglobals.bufferCountPublic = mglobals.bufferCountPublicSig;
                            sigStr = null;
                            cC.Log("Found S02N, Length: " + mglobals.bufferCountPublic);
                            cC.Log("Sig buffer: " + sph.BAtoStr(msgBufferPublic));
                            cC.Log("Finished Signature");
                        }
                        if (shared.mbase._formAgentEventHandler != null)
                        {
                            shared.mbase._formAgentEventHandler(StrToBA(inDataStream));
                            cC.Log("DORMEVEX: Stored data in inDataStream and sent to FA");
                        }
                    }
                    else if (header == "C31" || header == "C33" || header == "C34" || header == "C36")
                    {
                        mglobals.msgBufferPrivateEMV = StrToBA(inDataStream);
                        mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;
                        msgBufferPublic = StrToBA(inDataStream.Substring(0, 5));
                        mglobals.bufferCountPublic = msgBufferPublic.Length;
                        cC.Log("DORMEVEX: Stored data in msgBufferPrivateEMV and msgBufferPublic");
                        cC.Log("EMV header: " + inDataStream.Substring(0, 5));
                    }
                    else
                    {

                        if (mglobals.SwipeTapManualSent == true)
                        {
                            mglobals.SwipeTapManualSent = false;
                            mglobals.msgBufferPrivateEMV = StrToBA(inDataStream);
                            cC.Log("DORMEVEX: Stored data in msgBufferPrivateEMV");
                            mglobals.bufferCountPrivateEMV = mglobals.msgBufferPrivateEMV.Length;

                        }
                        else
                        {
                            msgBufferPublic = StrToBA(inDataStream);
                            cC.Log("DORMEVEX: Stored data in msgBufferPublic");
                            mglobals.bufferCountPublic = msgBufferPublic.Length;

                        }
                        cC.Log("public length: " + msgBufferPublic.Length.ToString());
                    }
                }
            }
        }
        #endregion

        #region StrToBA

        public byte[] StrToBA(string strCommand)
        {
            return StrToBA(strCommand, true);
        }

        public byte[] StrToBA(string strCommand, bool bolTranslate)
        {
            byte[] buf = null;
            int i = 0;
            int temp;

            if (bolTranslate)
            {
                for (i = 0; i <= 255; i++)
                {
                    string strNum;
                    strNum = i.ToString("X2");
                    if (bBackSlash)
                    {
                        strCommand = strCommand.Replace("<\\" + strNum + ">", System.Convert.ToChar(i).ToString());
                    }
                    else
                    {
                        strCommand = strCommand.Replace("<" + strNum + ">", System.Convert.ToChar(i).ToString());
                    }
                }
                for (i = 0; i <= 31; i++)
                {
                    strCommand = strCommand.Replace("<" + mastrSpecialChars2[i] + ">", System.Convert.ToChar(i).ToString());
                }
                strCommand = strCommand.Replace("<DEL>", System.Convert.ToChar((byte)127).ToString());
            }

            temp = strCommand.Length;
            Array.Resize<byte>(ref buf, temp);
            for (i = 0; i < temp; i++)
            {
                buf[i] = (byte)strCommand[i];
            }
            return buf;
        }
        #endregion

        #region CalcLRC
        private byte ComputeLRCSend(byte[] b)
        {
            int DataLength;
            byte Lrc = 0;
            int i;
            DataLength = b.Length;
            for (i = 1; i < DataLength; i++)
            {
                Lrc = System.Convert.ToByte(Lrc ^ b[i]);
            }
            return Lrc;
        }
        #endregion

        #region ParseMessageBufferASCII
        private string ParseMessageBufferASCII(byte[] b)
        {
            bool parseValue = false;

            parseValue = ComputeLRCReceived(b);
            if (parseValue)
            {
                return BAtoStr(b);
            }
            else
            {
                return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE.ToString();
            }
        }
        #endregion

        #region PrefixBytes

        private byte[] PrefixBytes(byte[] msg)
        {
            int len = msg.Length;
            int len2 = 0;
            int len1 = len;
            if (len > 255) { len2 = System.Convert.ToInt32(len / 256); len1 = len % 256; }
            byte[] barr = new byte[len + 2];

            barr[0] = System.Convert.ToByte(len2);
            barr[1] = System.Convert.ToByte(len1);
            for (int i = 2;i<len+2;i++)
            {
                barr[i] = msg[i - 2];
            }
            
            return barr;
        }
        #endregion

        #region CalcLRC
        private bool ComputeLRCReceived(byte[] buf)
        {
            int DataLength;
            byte Lrc = 0;
            int i;

            if (buf == null) return false;

            DataLength = buf.Length;

            for (i = 0; i < DataLength; i++)
            {
                Lrc = System.Convert.ToByte(Lrc ^ buf[i]);
            }
            if (Lrc == 0)
            {
                return true;
            }
            else
            {
                
                return false;
            }
        }
        #endregion

        #region BAtoStr

        internal string BAtoStr(byte[] messageBytes)
        {
            if (messageBytes == null)
            {
                return string.Empty;
            }
            else
            {
                int index;
                int messageSize = messageBytes.Length;
                string strPrintableMessage = string.Empty;
                for (index = 0; index <= messageSize - 1; index++)
                {
                    strPrintableMessage += System.Convert.ToChar(messageBytes[index]).ToString();
                }
                return strPrintableMessage;
            }
        }

        #endregion

        #region BAtoHexStr

        internal string BAtoHexStr(byte[] messageBytes)
        {
            if (messageBytes == null)
            {
                return string.Empty;
            }
            else
            {
                int index;
                int messageSize = messageBytes.Length;
                string strPrintableMessage = string.Empty;
                for (index = 0; index <= messageSize - 1; index++)
                {
                    strPrintableMessage += "<" + messageBytes[index].ToString("X2") + ">";
                }
                return strPrintableMessage;
            }
        }

        #endregion

        #endregion

       
    }
}
