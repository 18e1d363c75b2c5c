namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Timing values for the bisync ACK/NAK exchange; the two NAK counts set how many NAKs are
    /// tolerated before an error is raised.
    /// </summary>
    public interface IBisyncProtocolConfig
    {
        int AckWaitTimeout { get; }
        int ResponseTimeout { get; }
        int AckSendDelay { get; }
        int NakSendDelay { get; }
        int CommandDelay { get; }
        int NakReceivedCountToError { get; }
        int NakSentCountToError { get; }
        /// <summary>
        /// These two flags decide whether STX and ETX are included when the LRC is computed, so
        /// both ends of the link must agree on them.
        /// </summary>
        bool LrcBaseIncludeStx { get; }
        bool LrcBaseIncludeEtx { get; }
        /// <summary>
        /// Number of bytes in the packet length field.
        /// </summary>
        int PacketLengthSize { get; }

        /// <summary>
        /// Optional support in case sending STX / ETX is not desirable
        /// </summary>
        bool IsExcludeSendingStxEtx { get; }


        /// <summary>
        /// Optional support in case sending the LRC is not desirable
        /// </summary>
        bool IsExcludeSendingLrc { get; }
     }
}
