/*
 * Named constants for the payment terminal: connection settings, command and reset codes, variable
 * ids, card sources, payment types and transaction results. Many members are aliases that share a
 * value with another member, so parsing accepts either name. Enum.ToString on a shared value may
 * return any of its names, so text output should not depend on which alias was written.
 * Default-initialised fields hold 0, and in several enums 0 is not a named member.
 */
using System;

namespace RaldaRio
{
    /// <summary>
    /// Values run 0 to 2 in declaration order, so Ethernet is what an unset field holds.
    /// </summary>
    public enum CommInterface
    {
        Ethernet,
        Serial,
        UsbHid,
    }

    /// <summary>
    /// The upper-case names share values with Off (0) and On (1).
    /// </summary>
    public enum AutoDetect
    {
        Off,
        On,
        OFF = Off,
        ON = On,
    }

    /// <summary>
    /// Each value equals its bit rate, so a cast to int gives the rate directly, for example
    /// (int)BaudRate.Bps57600 is 57600.
    /// </summary>
    public enum BaudRate
    {
        Bps19200 = 19200,
        Bps38400 = 38400,
        Bps57600 = 57600,
        Bps115200 = 115200,
    }

    public enum Parity
    {
        None,
        Odd,
        Even,
    }

    /// <summary>
    /// Values equal the bit count, 7 or 8; default(DataBits) is 0, which is not a named member.
    /// </summary>
    public enum DataBits
    {
        Seven = 7,
        Eight = 8,
    }

    /// <summary>
    /// Values equal the stop-bit count; as with DataBits, an unset field holds 0, which has no
    /// name.
    /// </summary>
    public enum StopBits
    {
        One = 1,
        Two = 2,
    }

    public enum FlowControl
    {
        None,
        XonXoff,
        Hardware,
        NONE = None,
        XONXOFF = XonXoff,
        RTSCTS = Hardware,
    }

    /// <summary>
    /// Values are plain numbers that take effect only when cast to int; Send and Receive both equal
    /// 2000.
    /// </summary>
    public enum Timeout
    {
        Connect = 3000,
        Send = 2000,
        Receive = 2000,
    }

    /// <summary>
    /// Each value is a character code, so casting back gives the letter, for example
    /// (char)FormElementType.Button is 'B'; Text and TA_BUTTON are aliases.
    /// </summary>
    public enum FormElementType
    {
        TextField = 'T',
        Button = 'B',
        Text = TextField,
        TA_BUTTON = Button,
    }

    public enum StateManagement
    {
        Save = 0,
        Restore = 1,
        Clear = 2,
        PROCESSING = 3,
        IDLE = 4,
        Display = 5,
        CONTINUE_CMD = 6,
    }

    /// <summary>
    /// Values are implicit, Message 0 through Unspecified 5, so inserting a member shifts every
    /// later value; FromHost and SENT_FROM_HOST equal ToDevice (1) and ResponseFROM equals
    /// FromDevice (2).
    /// </summary>
    public enum CommandDirection
    {
        Message,
        ToDevice,
        FromDevice,
        ToService,
        FromService,
        Unspecified,
        FromHost = ToDevice,
        SENT_FROM_HOST = ToDevice,
        ResponseFROM = FromDevice,
    }

    /// <summary>
    /// Numbering starts at 1, so 0 is not a transaction type; Refund and REFUND both equal Return
    /// (3).
    /// </summary>
    public enum TransactionType
    {
        Sale = 1,
        Void = 2,
        Return = 3,
        VoidReturn = 4,
        CREDIT_INCREMENTAL = 5,
        Refund = Return,
        REFUND = Return,
    }

    public enum VariableId
    {
        USER_VARIABLE_1 = 1,
        USER_VARIABLE_2 = 2,
        USER_VARIABLE_3 = 3,
        USER_VARIABLE_4 = 4,

        SCROLLING_LINE = 104,

        LINE_1 = 111,
        LINE_2 = 112,
        LINE_3 = 113,
        LINE_4 = 114,
        LINE_5 = 115,
        LINE_6 = 116,
        LINE_7 = 117,
        LINE_8 = 118,
        LINE_9 = 119,
        BOTTOM_LINE = 120,        
        
        TIME = 201,
        DATE = 202,
        CLESS_TVR_USE_OTHER_INTERFACE = 207,
        CASHBACK_AMOUNT = 305,
        SERVICE_CODE_ON_DEMAND = 394,
        PAN_ON_DEMAND = 398,
        PAN = 401,
        PAYMENT_TYPE = 404,
        PAYMENT_TRACK = 405,
        PAYMENT_TRACK_1 = 406,
        PAYMENT_TRACK_2 = 407,
        PAYMENT_TRACK_3 = 411,
        SERVICE_CODE = 413,
        COMBINED_READER_FALLBACK = 420,
        SAMSUNG_LOOP_PAY_DETECTED = 421,
        DUKPT_Key1 = 470,
        DUKPT_Key2 = 471,
        DUKPT_Key3 = 472,
        DUKPT_Key4 = 473,
        DUKPT_Key5 = 474,
        DUKPT_Key6 = 475,
        DUKPT_Key7 = 476,
        DUKPT_Key8 = 477,
        DUKPT_Key9 = 478,
        DUKPT_Key10 = 479,
        CLESS_SET_SUSPEND_LIST = 602,
        CLESS_SET_UPDATE_LIST = 603,
        CLESS_SET_SUSPEND_TIMER = 604,
        CLESS_MAGSTRIPE_AID = 605,
        CLESS_MAGSTRIPE_DEVICE_TYPE = 606,

        /// <summary>
        /// The ten block ids run 700 to 709; SIGNATURE_BLOCK_FIRST and SIGNATURE_BLOCK_LAST bound
        /// them, so LAST minus FIRST plus one gives 10.
        /// </summary>
        SIGNATURE_BLOCK_1 = 700,
        SIGNATURE_BLOCK_2 = 701,
        SIGNATURE_BLOCK_3 = 702,
        SIGNATURE_BLOCK_4 = 703,
        SIGNATURE_BLOCK_5 = 704,
        SIGNATURE_BLOCK_6 = 705,
        SIGNATURE_BLOCK_7 = 706,
        SIGNATURE_BLOCK_8 = 707,
        SIGNATURE_BLOCK_9 = 708,
        SIGNATURE_BLOCK_10 = 709,
        MAX_SIGNATURE_BLOCKS = 711,
        SIGNATURE_BLOCKS = 712,
        SIGNATURE_BYTES = 713,
        KSN_KCV_Keys = 810,
        WWOUI_INIT = 850,
        COMMON_COMMANDSET_2_4 = 851,
        /// <summary>
        /// The members from here on add no new values; each repeats an id declared above.
        /// </summary>
        PV_CARD_STRIPE_INFO_PAN = PAN,
        PV_TRACK2_SERVICE_CODE = SERVICE_CODE,
        PV_CLESS_CARD_STRIPE_INFO_AID = CLESS_MAGSTRIPE_AID,
        PV_CLESS_CARD_STRIPE_INFO_DEVICE_TYPE = CLESS_MAGSTRIPE_DEVICE_TYPE,
        PV_SIGNATURE_CAPTURE_OPTIONS = SIGNATURE_BYTES,
        PV_SIGNATURE_CAPTURE_RESPONSE = SIGNATURE_BLOCKS,
        SIGNWGHT = SIGNATURE_BYTES,
        SIGNATURE_BLOCK_SIZE = SIGNATURE_BYTES,
        SIGNCHKS = SIGNATURE_BLOCKS,
        ARR_SIGNATURE_BLOCK = SIGNATURE_BLOCKS,
        SIGNATURE_BLOCK_FIRST = SIGNATURE_BLOCK_1,
        SIGNATURE_BLOCK_LAST = SIGNATURE_BLOCK_10,
    }

    /// <summary>
    /// Error is 99, outside the run of 0 to 12; Failed aliases it, and NONE aliases UNKNOWN, which
    /// is also the default 0.
    /// </summary>
    public enum Disposition
    {
        UNKNOWN = 0,
        Approved = 1,
        ApprovedPartial = 2,
        Completed = 3,
        Declined = 4,
        BadPIN = 5,
        PINTryExceeded = 6,
        VoiceReferral = 7,
        UnableToConnect = 8,
        Error = 99,
        TIMEDOUT = 9,
        APPROVED_VOICE = 10,
        DECLINED_UNKNOWN = 11,
        DECLINED_CHIP = 12,
        NONE = UNKNOWN,
        APPROVED = Approved,
        DECLINED_HARD = Declined,
        DECLINED_PIN = BadPIN,
        REFERRAL = VoiceReferral,
        COMM_ERROR = UnableToConnect,
        Failed = Error,
    }

    /// <summary>
    /// UNKNOWN is 0x3F, not 0, so an unset CardSource field holds 0 and matches neither UNKNOWN nor
    /// NONE.
    /// </summary>
    public enum CardSource
    {
        UNKNOWN = 0x3F,                                     // '?'
        CLESS = 0x43,                                       // 'C'
        EMV_CLESS = 0x45,                                   // 'E'
        MANUAL_ENTRY = 0x48,                                // 'H'
        MSR = 0x4D,                                         // 'M'
        EMV = 0x53,                                         // 'S'
        COMBO_ERROR = 0x5A,                                 // 'Z'
        NO_CARD_SOURCE = UNKNOWN,
        NONE = UNKNOWN,
        ICC_CONTACT_SLOT = EMV,
        EMVContact = EMV,
        USB_CONTACTLESS_CARD_READER = EMV_CLESS,
        EMVContactLess = EMV_CLESS,
        CTLS_EMV = EMV_CLESS,
        CL_EMV = EMV_CLESS,
        CTLS = EMV_CLESS,
        CLESS_INTERFACE = CLESS,
        CTLS_Track = CLESS,
        CL_MSR = CLESS,
        MAG_STRIPE_CARD_READER = MSR,
        MSR_Swipe = MSR,
        MANUAL = MANUAL_ENTRY,
        KeyedEntry = MANUAL_ENTRY,
        MSR_Key = MANUAL_ENTRY,
    }

    /// <summary>
    /// The enum has no Flags attribute, so All (15) is an ordinary code, not a combination of the
    /// others; RESUME_TO_LAST_CONDITION equals ContinueAction (5).
    /// </summary>
    public enum ResetType
    {
        Hard = 0,
        CancelSignature = 1,
        CancelPIN = 2,
        ResetAmount = 3,
        ResetSignature = 4,
        ContinueAction = 5,
        StopAction = 6,
        ResetPIN = 7,
        ClearLineItemDisplay = 8,
        ClearDataNoStateChange = 9,
        ResetToFormEntry = 10,
        RESET_CENTRAL_APP = 11,
        RESTART_TO_APPLICATION = 12,
        REMOVE_CARD = 13,
        BackToAppSelection = 14,
        All = 15,
        RESUME_TO_LAST_CONDITION = ContinueAction,
    }

    public enum HealthStatRequestType
    {
        Retrieve,                     // 0
        ResetAndRetrieve,             // 1
        BatteryLife                   // 2
    }

    /// <summary>
    /// The codes run consecutively from 0x41 to 0x48, and 0 is not a payment type; the upper-case
    /// and underscore names are aliases.
    /// </summary>
    public enum PaymentType
    {
        Debit = 0x41,
        Credit = 0x42,
        EBTCash = 0x43,
        EBTFoodstamps = 0x44,
        StoreCharge = 0x45,
        Loyalty = 0x46,
        PayPal = 0x47,
        Gift = 0x48,
        DEBIT = Debit,
        CREDIT = Credit,
        GIFT = Gift,
        EBT = EBTCash,
        EBT_Cash = EBTCash,
        EBT_CASH = EBTCash,
        EBT_Food = EBTFoodstamps,
        EBT_FOOD = EBTFoodstamps,
        StoreCard = StoreCharge,
    }

    /// <summary>
    /// Error is the last member, value 3.
    /// </summary>
    public enum BeepTone
    {
        Low,
        Middle,
        High,
        Error
    }

    public enum BeepDuration
    {
        Click,
        Short,
        Long,
        Error
    }

    /// <summary>
    /// T is pinned to 0 and the rest count up implicitly, J being 1 through FM being 8, so
    /// reordering members changes the codes.
    /// </summary>
    public enum EMVCommandType
    {
        T = 0,
        J,
        R,
        G,
        C,
        A,
        FS,
        FC,
        FM,
        CARD_READ_OR_TRANSACTION_STATUS = T,
        EMV_STATUS = T,
        Reset = R,
        DEFERRED_ACCEPT = C,
        ABORT_SDK_LIBRARY = A,
        SURCHARGE_ACCEPTED = FS,
    }

    /// <summary>
    /// BY_CARD is an alias of Conditional (1).
    /// </summary>
    public enum ForcePaymentType
    {
        Unconditional = 0,
        Conditional = 1,
        BY_CARD = Conditional,
    }
}
