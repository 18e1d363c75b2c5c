/*
 * Holds the timing, retry and framing settings for the bisync link, including LRC coverage of STX
 * and ETX and whether STX/ETX or the LRC are sent. One constructor sets fixed defaults. The other
 * reads each value from the INI section named after the communication link, using the property
 * name as the key.
 */
using DeviceFramework.CommonTypes;

namespace DeviceFramework
{
    public class BisyncConfig : IBisyncProtocolConfig
    {
        public int AckWaitTimeout { get; set; }
        public int ResponseTimeout { get; set; }
        public int AckSendDelay { get; set; }
        public int NakSendDelay { get; set; }
        public int CommandDelay { get; set; }
        public int NakReceivedCountToError { get; set; }
        public int NakSentCountToError { get; set; }
        public bool LrcBaseIncludeStx { get; set; }
        public bool LrcBaseIncludeEtx { get; set; }
        public int PacketLengthSize { get; set; }
        public bool IsExcludeSendingStxEtx { get; set; }
        public bool IsExcludeSendingLrc { get; set; }

        public BisyncConfig()
        {
            // These defaults match those of the INI constructor except CommandDelay, which is 0
            // here.
            AckWaitTimeout = 3000;
            ResponseTimeout = 750;
            AckSendDelay = 0;
            NakSendDelay = 0;
            CommandDelay = 0;
            NakReceivedCountToError = 3;
            NakSentCountToError = 3;
            LrcBaseIncludeStx = false;
            // By default the LRC covers ETX but not STX.
            LrcBaseIncludeEtx = true;
            PacketLengthSize = 0;
            IsExcludeSendingStxEtx = false;
            IsExcludeSendingLrc = false;
        }

        /// <summary>
        /// BIS protocol configuration constructor
        /// </summary>
        /// <param name="config">Configuration object, contains configuration of the communication link</param>
        public BisyncConfig(Configuration config)
        {
            // All keys are read from the section whose name is the communication link's name, so
            // each link can have its own settings.
            IniConfig section = config.Ini;
            string commName = config.CommConfig.Name;
            
            AckWaitTimeout = section.GetInt(commName, nameof(AckWaitTimeout), defaultValue: 3000);
            ResponseTimeout = section.GetInt(commName, nameof(ResponseTimeout), defaultValue: 750);
            AckSendDelay = section.GetInt(commName, nameof(AckSendDelay), defaultValue: 0);
            NakSendDelay = section.GetInt(commName, nameof(NakSendDelay), defaultValue: 0);
            // The fallback here is 100, unlike the 0 set by the parameterless constructor, so a
            // missing key gives a different delay depending on how the instance was built.
            CommandDelay = section.GetInt(commName, nameof(CommandDelay), defaultValue: 100);
            NakReceivedCountToError = section.GetInt(commName, nameof(NakReceivedCountToError), defaultValue: 3);
            NakSentCountToError = section.GetInt(commName, nameof(NakSentCountToError), defaultValue: 3);
            LrcBaseIncludeStx = section.GetBoolean(commName, nameof(LrcBaseIncludeStx), defaultValue: false);
            LrcBaseIncludeEtx = section.GetBoolean(commName, nameof(LrcBaseIncludeEtx), defaultValue: true);
            PacketLengthSize = section.GetInt(commName, nameof(PacketLengthSize), defaultValue: 0);
            IsExcludeSendingStxEtx = section.GetBoolean(commName, nameof(IsExcludeSendingStxEtx), defaultValue: false);
            IsExcludeSendingLrc = section.GetBoolean(commName, nameof(IsExcludeSendingLrc), defaultValue: false);
        }
    }
}
