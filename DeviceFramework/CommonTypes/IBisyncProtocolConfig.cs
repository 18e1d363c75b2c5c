namespace DeviceFramework.CommonTypes
{
    public interface IBisyncProtocolConfig
    {
        /// <summary>
        /// Timeouts and delays are plain ints; 0 for either timeout means waiting forever.
        /// </summary>
        int AckWaitTimeout { get; set; } // Waiting time after SendData - if 0 then wait forever
        int ResponseTimeout { get; set; } // Waiting time for data after SendData - if 0 then wait forever
        int AckSendDelay { get; set; } // Delay before sending Ack
        int NakSendDelay { get; set; } // Delay before sending NAK
        int CommandDelay { get; set; } // Delay during PROCESSING_COMMAND
        /// <summary>
        /// Counts of NAKs before error: 0 errors at once, -1 never errors.
        /// </summary>
        int NakReceivedCountToError { get; set; } // 0 - immediate error, -1 infinite
        int NakSentCountToError { get; set; }     // 0 - immediate error, -1 infinite
        bool LrcBaseIncludeStx { get; set; }  // LRC base starts from STX if true, first data otherwise
        bool LrcBaseIncludeEtx { get; set; }  // LRC base ends with ETX if true, last data otherwise
        /// <summary>
        /// Only 1 or 2 are described; 2 sends the high byte before the low byte.
        /// </summary>
        int PacketLengthSize { get; set; }        // Length of packet length info - if 2 then HighByte + LowByte, if 1 then only LowByte
        /// <summary>
        /// If true, STX and ETX are left out when building an outgoing packet.
        /// </summary>
        bool IsExcludeSendingStxEtx { get; set; }	// 해당 값이 true 면 보낼 packet 만들 때 STX와 ETX를 빼버린다.
        /// <summary>
        /// If true, the LRC is left out when building an outgoing packet.
        /// </summary>
        bool IsExcludeSendingLrc { get; set; }      // 해당 값이 true 면 보낼 packet 만들 때 LRC를 빼버린다.
    }
}
