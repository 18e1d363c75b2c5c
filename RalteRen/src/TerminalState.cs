/*
 * Declares the enumerations behind TerminalState and the card-handling fields of
 * TransactionContext. Most of them define each member by a character literal, so a member's number
 * is that character's code and a status character can be cast straight to the enum. Every
 * character-coded enum here uses '-' for its empty or not-yet-reached member.
 */
using System;

using NorlaZa;

namespace RalteRen
{
    /// <summary>
    /// The digits are characters, so as numbers Suspended is 49 and Resumed is 48, not 1 and 0.
    /// </summary>
    public enum SuspendType
    {
        NotSuspended = '-',
        Suspended = '1',
        Resumed = '0',
    }
    /// <summary>
    /// Numbered from zero, so the default value is Unknown.
    /// </summary>
    internal enum DeviceSystemType
    {
        Unknown,
        Upp,
        Rba,
    }
    /// <summary>
    /// The zero default is GenericSmartCard, which TransactionContext.Reset also restores.
    /// </summary>
    internal enum CardPhysicalType
    {
        GenericSmartCard,
        WicSmartCard,
        EmvSmartCard,
        NonEmvCard,
        DamagedAndInvalidCard
    }
    /// <summary>
    /// Numbered from zero, unlike its character-coded neighbours, so Unknown is also a fresh
    /// TerminalState's TransactionCode.
    /// </summary>
    public enum TransactionCodeType
    {
        Unknown,
        Purchase,
        Refund,
        Void,
        VoidReturn,
    }
    public enum CardStatusType
    {
        NotInserted = '-',
        Inserted = 'I',
        Removed = 'R',
        Problem = 'P',
    }
    /// <summary>
    /// Each step is identified by a single character. CompletionStatusContactless and
    /// CompletionStatusCtls share 'u', so they compare equal and a switch cannot list both as
    /// cases. PostPinCashBack is the character '0', which is numerically 48, not zero.
    /// </summary>
    public enum SybenoTransactionStep
    {
        Unknown = '-',
        PostPinCashBack = '0',
        EmvStart = 'A',
        SelectingLanguage = 'B',
        SelectingAid = 'C',
        CardholderAidConfirmation = 'D',
        ApplicationFinalSelection = 'E',
        GetAmountAppSelection = 'F',
        SetTagsAtAppSelection = 'G',
        ReadApplicationData = 'H',
        SetPaymentType = 'I',
        GetCashbackAmount = 'J',
        ReadApplicationDataChangeAmount = 'K',
        AmountConfirmation = 'L',
        AccountSelection = 'M',
        OfflinePinEntry = 'N',
        OnlinePinEntry = 'O',
        LastTransactionDataRequest = 'P',
        TerminalActionAnalysis = 'Q',
        OnlineAuthResponse = 'R',
        EmvStop = 'S',
        CompletionStatus = 'U',
        CompletionStatusContactless = 'u',
        ExternalApplicationSelection = 'V',
        DeferredAuthReplay = 'W',
        DynamicCurrencyConversion = 'X',
        QuickChipAuthorization = 'Y',
        TerminalRiskManagement = 'Z',
        CompletionStatusCtls = 'u',
    }
    public enum SelectionType
    {
        Unselected = '-',
        ManuallySelected = 'M',
        AutoSelected = 'A',
    }
    public enum ConfirmationType
    {
        Unconfirmed = '-',
        Accepted = 'A',
        Rejected = 'R'
    }
    public enum CashbackStatus
    {
        None = '-',
        Requested = 'R',
        /// <summary>
        /// Accepted uses 'C', not 'A'.
        /// </summary>
        Accepted = 'C',
    }
    public enum ContactlessStatus
    {
        NotStarted = '-',
        Started = '1',
        Stopped = '0',
    }
    public enum EmvCompletionType
    {
        Incomplete = '-',
        Completed = 'C',
        CompletedWithApproval = 'A',
        CompletedWithDecline = 'D',
        ErrorOrIncompleteData = 'E',
        FallbackToMsr = 'F',
    }
    public enum DetectedErrorType
    {
        NoError = '-',
        FatalError = 'F',
        Track2ConsistencyFailed = 'K',
        UserInterfaceTimeout = 'O',
        CardApplicationExpired = 'X',
        CaashbackError = 'C',
        CashbackBeforePinAndPinBypassed = 'B',
    }
    public enum MacVerificationType
    {
        NotPerformed = '-',
        Passed = 'P',
        Failed = 'F',
    }
    /// <summary>
    /// The letters do not always match the names; for example, Failed is 'E' and NotVerified is
    /// 'D', so map from the character, not from the initial.
    /// </summary>
    public enum OnlinePinStatus
    {
        None = '-',
        Requested = 'R',
        Cancelled = 'C',
        AcceptedAndValid = 'A',
        Bypassed = 'B',
        Failed = 'E',
        EnteredAndValid = 'I',
        NotVerified = 'D',
    }
    public enum PinEntryStatusType
    {
        NotEntered = '-',
        Entered = 'P',
        Bypassed = 'B',
    }
    public enum AuthResponseType
    {
        NotReceived = '-',
        Received = 'R',
        InternalTerminalTimeout = 'T',
        NoHostAvailable = 'H',
    }
    public enum SendStatusType
    {
        NotSent = '-',
        Sent = 'S',
        FailedToSend = 'F'
    }
    public enum CardDataType
    {
        IsValidOrUndetected = '-',
        InvalidFallbackAllowed = 'I',
        InvalidFallbackNotAllowed = 'N',
    }
    public enum AccountType
    {
        NotSelected = '-',
        Checking = 'C',
        Savings = 'S',
    }
    public enum MessageStatusType
    {
        RequestNotReceived = '-',
        RequestReceived = 'R',
        ResponseSent = 'S'
    }
    public enum ContactlessErrorType
    {
        NoError = '-',
        CollisionDetected = 'C',
        RetapRequired = 'R',
    }
    public enum CardBlockType
    {
        NotBlocked = '-',
        ApplicationBlocked = 'A',
        CardBlocked = 'B',
    }
    /// <summary>
    /// Complete is 'E' and PaperSignatureRequested is 'R', not their initials.
    /// </summary>
    public enum SignatureRequestStatus
    {
        NoRequest = '-',
        Started = 'S',
        Complete = 'E',
        PaperSignatureRequested = 'R'
    }
}
