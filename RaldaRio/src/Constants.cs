/*
 * Shared constants for the device layer: ASCII framing characters in char, string and hex form,
 * negative MESSAGE_ID and PARAMETER_ID values, delays and retry limits, EMV step letters, accepted
 * RBA version strings and three fixed terminal capability profiles. Members are either const or
 * static readonly, so none can be reassigned after type initialisation.
 */
using RBA_SDK;

namespace RaldaRio
{
    public static class Constants
    {
        public const string TDES_ENCRYPTION = "TDES";
        public const string TDES_ENCRYPTION_VALUE = "11";
        public const string NON_EMV_COMPLIANT_TAGS_TAGID = "DF7F"; // variable-length bit map representing the non-compliant combined tags

        // Common ASCII
        public const char STX = '\u0002';
        public const char ETX = '\u0003';
        public const char ESC = '\u001B';
        public const char GS = '\u001D';
        public const char FS = '\u001C';
        public const byte EQUALS = 0x3D;
        public const byte PIPE = 0x7C;
        /// <summary>
        /// Single-character string forms of the framing chars, for use where a string rather than a
        /// char is needed.
        /// </summary>
        public static readonly string STX_STRING = new string(STX, 1);
        public static readonly string ETX_STRING = new string(ETX, 1);
        public static readonly string GS_STRING = new string(GS, 1);
        public static readonly string FS_STRING = new string(FS, 1);
        /// <summary>
        /// The "X2" format gives two uppercase hex digits, so these hold "3D" and "7C".
        /// </summary>
        public static readonly string EQUALS_HEXSTRING = EQUALS.ToString("X2");
        public static readonly string PIPE_HEXSTRING = PIPE.ToString("X2");

        // RaldaRio inventions - not to be provided to, or accepted from, RBA
        public const MESSAGE_ID DeviceKeyData = (MESSAGE_ID)(-1);
        /// <summary>
        /// C# allows these casts whether or not the enum defines the value. The numbers are grouped
        /// by range: -1 to -8 for data items, -10 to -18 for the service request and its results,
        /// -98 and -99 for logging and exceptions, and -100 for the one parameter id.
        /// </summary>
        public const MESSAGE_ID ServiceCode = (MESSAGE_ID)(-2);
        public const MESSAGE_ID MSRPrimaryAccountNumber = (MESSAGE_ID)(-3);
        public const MESSAGE_ID MSRCashbackAmount = (MESSAGE_ID)(-4);
        public const MESSAGE_ID MSRPaymentType = (MESSAGE_ID)(-5);
        public const MESSAGE_ID SignatureData = (MESSAGE_ID)(-6);
        public const MESSAGE_ID CLESSMagstripeAID = (MESSAGE_ID)(-7);
        public const MESSAGE_ID CLESSMagstripeDeviceType = (MESSAGE_ID)(-8);

        public const MESSAGE_ID ServiceRequest = (MESSAGE_ID)(-10);
        public const MESSAGE_ID GetSurchargeSvcResult = (MESSAGE_ID)(-11);
        public const MESSAGE_ID IsHealthCardSvcResult = (MESSAGE_ID)(-12);
        public const MESSAGE_ID MSRAuthorizationSvcResult = (MESSAGE_ID)(-13);
        public const MESSAGE_ID EMVAuthorizationSvcResult = (MESSAGE_ID)(-14);
        public const MESSAGE_ID EMVReverseAuthorizationSvcResult = (MESSAGE_ID)(-15);
        public const MESSAGE_ID EMVOfflineChipDeclinedSvcResult = (MESSAGE_ID)(-16);
        public const MESSAGE_ID EMVCompletionTagsSvcResult = (MESSAGE_ID)(-17);
        public const MESSAGE_ID SignatureUploadSvcResult = (MESSAGE_ID)(-18);

        public const MESSAGE_ID LogMessage = (MESSAGE_ID)(-98);
        public const MESSAGE_ID ExceptionThrown = (MESSAGE_ID)(-99);

        public const PARAMETER_ID ServiceResultData = (PARAMETER_ID)(-100);

        /// <summary>
        /// These are plain ints with no unit attached in this class. MessageScreenDelayShort and
        /// UpdateFormDelay are half of MessageScreenDelay.
        /// </summary>
        public const int MessageScreenDelay = 3000;
        public const int MessageScreenDelayShort = 1500;
        public const int UpdateFormDelay = 1500; // The max time is 4 seconds for the display to clear and timeout but keep a margin of delay between this and confirmation tone
        public const int InterCommandDelay = 500;
        public const int PollingDelay = 100;

        /// <summary>
        /// The three limits share the value 3, but each can be changed on its own.
        /// </summary>
        public const int EMVMaxBadReadCount = 3;
        public const int CLESSMaxBadReadCount = 3;
        public const int EMVMaxBadPINCount = 3;

        /// <summary>
        /// The M suffix makes this a decimal literal, so 0.01 is exact rather than a binary
        /// floating-point approximation.
        /// </summary>
        public const decimal QuickChipPlaceholderAmount = 0.01M;

        /// <summary>
        /// "23.0O" and "23.0o" differ only in the case of their last character, so both spellings
        /// are listed.
        /// </summary>
        public static readonly string[] SupportedRBAVersion = { "22.02", "23.0O", "23.2S", "23.0o" };

        /// <summary>
        /// The backslashes are escaped, so the runtime string is \HOST\EMVCLESS.XML.
        /// </summary>
        public const string EMVClessFileName = "\\HOST\\EMVCLESS.XML";

        /// <summary>
        /// Twenty step letters, A through S followed by U, with T left out. Both suspend lists use
        /// letters from it, and the QuickChip list adds U to the standard H.
        /// </summary>
        public const string EMVStepList = "ABCDEFGHIJKLMNOPQRSU";
        public const string EMVSuspendList = "H";
        public const string QuickChipSuspendList = "HU";

        /// <summary>
        /// Three profiles share the same SDA, DDA and CDA security set. Unattended drops manual key
        /// entry and signature from the full profile, and NOCVM keeps all three input methods but
        /// offers NoCVM as its only cardholder verification method.
        /// </summary>
        public static readonly TerminalCapabilities TerminalCapabilities = new TerminalCapabilities(new TerminalCapabilities.CardDataInput[] { TerminalCapabilities.CardDataInput.ManualKeyEntry, TerminalCapabilities.CardDataInput.MagneticStripe, TerminalCapabilities.CardDataInput.ICWithContacts }, new TerminalCapabilities.CVMCapability[] { TerminalCapabilities.CVMCapability.OfflinePlaintextPIN, TerminalCapabilities.CVMCapability.OnlineEncipheredPIN, TerminalCapabilities.CVMCapability.Signature, TerminalCapabilities.CVMCapability.OfflineEncipheredPIN, TerminalCapabilities.CVMCapability.NoCVM }, new TerminalCapabilities.SecurityCapability[] { TerminalCapabilities.SecurityCapability.SDA, TerminalCapabilities.SecurityCapability.DDA, TerminalCapabilities.SecurityCapability.CDA });
        public static readonly TerminalCapabilities TerminalCapabilitiesUnattended = new TerminalCapabilities(new TerminalCapabilities.CardDataInput[] { TerminalCapabilities.CardDataInput.MagneticStripe, TerminalCapabilities.CardDataInput.ICWithContacts }, new TerminalCapabilities.CVMCapability[] { TerminalCapabilities.CVMCapability.OfflinePlaintextPIN, TerminalCapabilities.CVMCapability.OnlineEncipheredPIN, TerminalCapabilities.CVMCapability.OfflineEncipheredPIN, TerminalCapabilities.CVMCapability.NoCVM }, new TerminalCapabilities.SecurityCapability[] { TerminalCapabilities.SecurityCapability.SDA, TerminalCapabilities.SecurityCapability.DDA, TerminalCapabilities.SecurityCapability.CDA });
        public static readonly TerminalCapabilities TerminalCapabilitiesNOCVM = new TerminalCapabilities(new TerminalCapabilities.CardDataInput[] { TerminalCapabilities.CardDataInput.ManualKeyEntry, TerminalCapabilities.CardDataInput.MagneticStripe, TerminalCapabilities.CardDataInput.ICWithContacts }, new TerminalCapabilities.CVMCapability[] { TerminalCapabilities.CVMCapability.NoCVM }, new TerminalCapabilities.SecurityCapability[] { TerminalCapabilities.SecurityCapability.SDA, TerminalCapabilities.SecurityCapability.DDA, TerminalCapabilities.SecurityCapability.CDA });
    }
}
