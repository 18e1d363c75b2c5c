using System;
using System.Linq;
using System.Text;

namespace GalreRo
{
    /// <summary>
    /// Contains all global variables used by the various msg files.
    /// </summary>
    public class msgGlobals
    {
        /// <summary>
        /// A const, so the compiler folds it in at each use and code that tests it is decided at
        /// build time, not at run time.
        /// </summary>
        internal const Boolean DEBUG = true;

        /// <summary>
        /// String header values such as this one and ENGLISH or USD carry a trailing "h" as literal
        /// text; they are not numeric values.
        /// </summary>
        internal const string COMMAND_OPTION_HEADER = "C1h";

        // Ascii Control Chars
        internal const byte NUL = 0x00;		// Null char
        internal const byte SOH = 0x01;		// Start of Heading
        internal const byte STX = 0x02;		// Start of Text
        internal const byte ETX = 0x03;		// End of Text
        internal const byte EOT = 0x04;		// End of Transmission
        internal const byte ENQ = 0x05;		// Enquiry
        internal const byte ACK = 0x06;		// Acknowledgment
        internal const byte BEL = 0x07;		// Bell
        internal const byte BS = 0x08;		// Back Space
        internal const byte HT = 0x09;		// Horizontal Tab
        internal const byte LF = 0x0A;		// Line Feed
        internal const byte VT = 0x0B;		// Vertical Tab
        internal const byte FF = 0x0C;		// Form Feed
        internal const byte CR = 0x0D;		// Carriage Return
        internal const byte SO = 0x0E;		// Shift Out / X-On
        internal const byte SI = 0x0F;		// Shift In / X-Off
        internal const byte DLE = 0x10;		// Data Line Escape
        internal const byte DC1 = 0x11;		// Device Control 1 (oft. XON)
        internal const byte DC2 = 0x12;		// Device Control 2
        internal const byte DC3 = 0x13;		// Device Control 3 (oft. XOFF)
        internal const byte DC4 = 0x14;		// Device Control 4
        internal const byte NAK = 0x15;		// Negative Acknowledgement
        internal const byte SYN = 0x16;		// Synchronous Idle
        internal const byte ETB = 0x17;		// End of Transmit Block
        internal const byte CAN = 0x18;		// Cancel
        internal const byte EM = 0x19;		// End of Medium
        internal const byte SB = 0x1A;		// Substitute
        internal const byte ESC = 0x1B;		// Escape
        internal const byte FS = 0x1C;		// File Separator
        internal const byte GS = 0x1D;		// Group Separator
        internal const byte RS = 0x1E;		// Record Separator
        internal const byte US = 0x1F;		// Unit Separator

        /// <summary>
        /// Delete char
        /// </summary>
        internal const byte DEL = 127;

        /// <summary>
        /// Used to obtain Get Contactless MSR Mode
        /// </summary>
        internal const string CONTACTLESS_MSR = "00;";

        /// <summary>
        /// Obtain required Data from Message Response from (%0)
        /// </summary>
        internal const string PIN_DATA_MSG_RESPONSE = "73.";

        /// <summary>
        /// Obtain required Data from Extended Message Response from (%0)
        /// </summary>
        internal const string EXTENDED_PIN_DATA_MSG_RESPONSE = "71.";
        /// <summary>
        /// "710" and "711" both begin with "71", so any check on the first two characters of
        /// EXTENDED_PIN_DATA_MSG_RESPONSE treats all three alike.
        /// </summary>
        internal const string EXTENDED_PIN_DATA_MSG_RESPONSE2 = "710";
        internal const string EXTENDED_PIN_DATA_MSG_RESPONSE3 = "711";

        /// <summary>
        /// Obtain required Data from Message Response from (%800 Special)
        /// </summary>
        internal const string CARD_DATA_MSG_RESPONSE = "81.";

        /// <summary>
        /// EMV Message Command
        /// </summary>
        internal const string EMV_C31_MSG_COMMAND = "C31";
        internal const string EMV_C33_MSG_COMMAND = "C33";
        internal const string EMV_C34_MSG_COMMAND = "C34";
        internal const string EMV_C36_MSG_COMMAND = "C36";

        /// <summary>
        /// Signature Message Command
        /// </summary>
        internal const string SIG_GETSIG_DATA_RESPONSE = "S01";
        internal const string SIG_GETSIG_PACKET_RESPONSE = "S02";

        /// <summary>
        /// LCD Message Responses
        /// </summary>
        internal const string CLEAR_SCREEN_MSG_RESPONSE = "XCL";
        internal const string INIT_FORM_RESPONSE = "XIF";
        internal const string SHOW_FORM_RESPONSE = "XSF";
        internal const string RX_EVENT_RESPONSE = "XEV";
        internal const string MANUAL_CARD_RESPONSE = "XGC";
        internal const string DISPLAY_TEXT_RESPONSE = "XDT";
        internal const string DATA_RECORD_RESPONSE = "XDA";

        /// <summary>
        /// EMV Response Message Reply
        /// </summary>
        internal const string PDOL_PROCESSING_RESPONSE = "U00";

        /// <summary>
        /// EMV Message Command
        /// </summary>
        internal const string EMV_C30_MSG_COMMAND = "C30"; // EMV Start Request 
        internal const string EMV_C32_MSG_COMMAND = "C32"; // EMV Card Processing Msg
        internal const string EMV_C35_MSG_COMMAND = "C35"; // EMV Process Result Response
        /// <summary>
        /// Same string as TRANSACTION_RESET, so a received "S0020" cannot tell an EMV abort from a
        /// transaction reset by value alone.
        /// </summary>
        internal const string EMV_ABORT_MSG_COMMAND = "S0020"; // EMV Abort Transaction
        internal const string EMV_REMOVE_CARD_MSG_COMMAND = "I02"; // EMV Remove Card Command
        
        /// <summary>
        /// EMV Start Transaction Message Responses
        /// </summary>
        internal const string EMV_STM_SUCCESS = "00;";
        internal const string EMV_STM_UNSUCCESSFUL = "01";
        internal const string EMV_STM_TIMEOUT = "02";
        internal const string EMV_STM_CANCEL = "03";
        internal const string EMV_STM_NO_READER = "90";
        /// <summary>
        /// One-character codes such as "0;" and "1" are also the first characters of two-character
        /// codes like "01" and "03", so a prefix match on them will also hit those longer codes.
        /// </summary>
        internal const string EMV_STM__SWIPED = "0;";
        internal const string EMV_STM_TAPED = "1";

        /// <summary>
        /// EMV Start Transaction Message Responses
        /// </summary>
        internal const string EMV_SM_SUCCESS = "00;";
        internal const string EMV_SM_UNSUCCESSFUL = "01";
        internal const string EMV_SM_TIMEOUT = "02";
        internal const string EMV_SM_CANCEL = "03";
        internal const string EMV_SM_CORR = "04";

        /// <summary>
        /// LCD Message Commands
        /// </summary>
        internal const string INITIALIZE_FORM = "XIFM";
        internal const string SHOW_FORM = "XSFM";
        /// <summary>
        /// Unlike the other LCD commands, this code has no "X" prefix.
        /// </summary>
        internal const string RESET = "72";
        internal const string LCD_CLEAR_SCREEN = "XCLS";
        internal const string GET_SIGNATURE = "S00"; // Request Signature Message Command
        internal const string SET_PROPERTY_VALUE = "XSPV";
        internal const string IS_FORM_LOADED = "XIFL";
        internal const string WHAT_FORM_LOADED = "XGLF";
        internal const string RESTART = "XRST";
        internal const string CONTROL_LED = "XLED";
        internal const string SET_VOLUME = "XSETVOL";
        internal const string GET_VOLUME = "XGETVOL";
        /// <summary>
        /// The string holds the four literal characters "&lt;FS&gt;", not the FS byte 0x1C defined
        /// above.
        /// </summary>
        internal const string VERIFY_XPI_95 = "S95<FS>01"; // Activate XPI File Command
        internal const string VERIFY_XPI_97 = "S97"; // Inquire on XPI File Command
        internal const string DOWNLOAD_FILE = "XDLD"; // Download File Command
        internal const string SOUND_BELL = "XBEL"; // OBBEBEX Beeper
        /// <summary>
        /// Same value as EMV_ABORT_MSG_COMMAND; changing one without the other makes the two paths
        /// send different commands.
        /// </summary>
        internal const string TRANSACTION_RESET = "S0020"; // Transaction Reset (New Transaction)
        /// <summary>
        /// Control type codes are decimal strings with no zero padding, so "2" and "14" differ in
        /// length.
        /// </summary>
        internal const string CONTROL_TYPE_KEYPAD = "0"; // Keypad Control Type
        internal const string CONTROL_TYPE_BUTTON = "2"; // Button Control Type
        internal const string CONTROL_TYPE_IMAGE = "3"; // Image Control Type
        internal const string CONTROL_TYPE_CHECKBOX = "6"; // Checkbox Control Type
        internal const string CONTROL_TYPE_LISTBOX = "7"; // Listbox Control Type
        internal const string CONTROL_TYPE_ANNIMATION = "8"; // Animation Control Type
        internal const string CONTROL_TYPE_RADIOBUTTON = "14"; // Radiobutton Control Type
        internal const string CONTROL_TYPE_VIDEO = "17"; // Video Control Type
        internal const string CONTROL_TYPE_SMARTCARD = "50"; // Smart Card Control Type
        internal const string CONTROL_TYPE_NFC = "60"; // NFC Control Type
        internal const string CONTROL_TYPE_WIC = "70"; // WIC Control Type

        /// <summary>
        /// Indicates ENGLISH LANGUAGE CODE
        /// </summary>
        internal const string ENGLISH = "31h";

        /// <summary>
        /// Indicates Generic Numeric Currency Code
        /// </summary>
        internal const string USD = "08h40h";

        /// <summary>
        /// Indicates Track1 Msg Card Data Only
        /// </summary>
        internal const string TRACK_1 = "Q11";

        /// <summary>
        /// Indicates Track2 Msg Card Data Only
        /// </summary>
        internal const string TRACK_2 = "Q12";

        /// <summary>
        /// Indicates Track1, Track2 Msg Card Data
        /// </summary>
        internal const string TRACK_1_TRACK_2 = "Q13";

        /// <summary>
        /// Indicates Track1, Track2, Track3 Msg Card Data
        /// </summary>
        internal const string TRACK_1_TRACK_2_TRACK_3 = "Q14";

        /// <summary>
        /// Indicates Track1, Track3 Msg Card Data
        /// </summary>
        internal const string TRACK_1_TRACK_3 = "Q15";

        /// <summary>
        /// Indicates Track2, Track3 Msg Card Data
        /// </summary>
        internal const string TRACK_2_TRACK_3 = "Q16";

        /// <summary>
        /// Indicates Request PIN Data Only w/F1 key enter
        /// </summary>
        internal const string REQUEST_PIN_DATA = "Z60.";

        // Signature Data Fields
        internal const string SIGNATURE_DATA = "S01";
        internal const string SIGNATURE_PACKET = "S02";
        internal const string SIGNATURE_FORMAT = "S03";
        internal const string SIGNATURE_LOCATION = "S04";

        internal String SignatureFlag;
        internal String LanguageCode;

        internal String TVR;
        internal String TSI;
        internal String CryptoInfo;
        internal String ResponseCode;
        internal String ApplicationCrypto;
        internal String ATC;
        internal String KSN;
        internal String PINBlock;
        internal String ObjRequirements;
        internal String PINStatus;
        /// <summary>
        /// Null until an EMV message is buffered, so readers must check it before use.
        /// </summary>
        internal byte[] msgBufferPrivateEMV = null;
        /// <summary>
        /// Empty until an entry mode is chosen; it is then set to one of the mode codes that
        /// follow.
        /// </summary>
        internal String posEntryMode = string.Empty;
        /// <summary>
        /// Entry-mode codes are two-digit strings, with the leading zero kept; compare them as
        /// strings, not as numbers.
        /// </summary>
        internal String contactlessMSDMode = "91";
        internal String contactlessMode = "07";
        internal String contactMode = "05";
        internal String swipedMode = "02";
        internal String manualMode = "01";

        internal struct TagArray
        {
            internal String TAGID;
            internal Byte[] TagValues;
            internal String TagValue;
        }

        /// <summary>
        /// Fixed capacity of 200 entries, so any index past 199 throws IndexOutOfRangeException.
        /// Every element starts with null TAGID, TagValues and TagValue because TagArray is a
        /// struct with no initializer.
        /// </summary>
        internal TagArray[] EMVTagArray = new TagArray[200];
        internal String C30FallbackType = string.Empty;
        internal String C30FallbackTypeReason = string.Empty;
        /// <summary>
        /// Starts at zero and is kept separately from EMVTagArray.Length, which is always 200
        /// whatever the count holds.
        /// </summary>
        internal int EMVTagArrayLength = 0;
        internal String C34TagsList = string.Empty;
        internal String C25ScriptList = string.Empty;
        internal String C25Type = string.Empty;
        internal Boolean MSDcard = false;
        internal Boolean SwipeTapcard = false;
        internal Boolean SwipeManualcard = false;
        internal Boolean Contactcard = false;
        /// <summary>
        /// All buffer counters start at zero with each new instance of this class.
        /// </summary>
        internal int bufferCountPrivateCard = 0;
        internal int bufferCountPrivatePIN = 0;
        internal int bufferCountPublic = 0;
        internal int bufferCountPrivateEMV = 0;
        internal int bufferCountPublicSig = 0;
        internal bool SwipeTapManualSent = false;
    }
}
