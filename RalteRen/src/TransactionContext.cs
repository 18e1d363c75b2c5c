/*
 * Holds the mutable state of one card transaction shared between threads. This includes a
 * TerminalState of protocol flags, the card read details, the EMV tags, four ManualResetEvents
 * used for signalling, a locked cancellation flag and a status callback. A context is built once,
 * cleared with Reset between transactions and finally released with Dispose. Reset reuses the
 * events instead of recreating them, so it can run only before Dispose, which disposes the events
 * and sets them to null; calling Reset afterwards throws NullReferenceException.
 */
using System;
using System.Threading;

using DeviceFramework.CommonTypes;
using RalteRen;

namespace RalteRen
{
    /// <summary>
    /// Backed by byte. The first values are the ASCII codes of the characters given in each
    /// summary, so a received status byte casts directly, while the last block occupies 249 to 255.
    /// </summary>
    public enum ReadCardExitType : byte
    {
        /// <summary>
        /// 0
        /// </summary>
        GoodRead                = 48,
        /// <summary>
        /// 1
        /// </summary>
        BadRead                 = 49,
        /// <summary>
        /// 2
        /// </summary>
        Cancelled               = 50,
        /// <summary>
        /// 3
        /// </summary>
        ButtonPressed           = 51,
        /// <summary>
        /// 4
        /// </summary>
        BrandCtlsLimitExceeded  = 52,
        /// <summary>
        /// 5
        /// </summary>
        MaxCtlsLimitExceeded    = 53,
        /// <summary>
        /// 6
        /// </summary>
        InvalidPrompt           = 54,
        /// <summary>
        /// 7
        /// </summary>
        EncryptionFailed        = 55,
        /// <summary>
        /// 8
        /// </summary>
        BadKeyCard              = 56,
        /// <summary>
        /// 9
        /// </summary>
        InvalidRequest          = 57,
        /// <summary>
        /// B
        /// </summary>
        ApplicationBlocked      = 66,
        /// <summary>
        /// F
        /// </summary>
        InvalidForm             = 70,
        /// <summary>
        /// I
        /// </summary>
        TryAnotherInterface     = 73,
        /// <summary>
        /// N
        /// </summary>
        CandidatesListEmpty     = 78,
        /// <summary>
        /// R
        /// </summary>
        DisabledReader          = 82,
        /// <summary>
        /// X
        /// </summary>
        CardBlocked             = 88,
        /// <summary>
        /// 0xF9
        /// </summary>
        Track2ConsistencyFailed = 249,
        /// <summary>
        /// 0xFA
        /// </summary>
        PinNotEntered           = 250,
        /// <summary>
        /// 0xFB
        /// </summary>
        CardRemoved             = 251,
        /// <summary>
        /// 0xFC
        /// </summary>
        CardExpired             = 252,
        /// <summary>
        /// 0xFD
        /// </summary>
        CardDataInvalid         = 253,
        /// <summary>
        /// 0xFE
        /// </summary>
        Timeout                 = 254,
        /// <summary>
        /// 0xFF
        /// </summary>
        UnknownFailure          = 255
    }
}

namespace RalteRen
{
    /// <summary>
    /// Every property starts at its type's zero value: false for the flags and Unknown for
    /// TransactionCode. For the character-coded enums, zero is none of the named members, not the
    /// '-' member. So a fresh state checked against, for example, ContactlessStatus.NotStarted will
    /// not match until something assigns it.
    /// </summary>
    public class TerminalState
    {
        public TransactionCodeType TransactionCode { get; set; }
        public bool IsEmvStarted { get; set; }
        public EmvCompletionType EmvCompletion { get; set; }
        public SelectionType LanguageSelectionType { get; set; }
        public SelectionType AppSelectionType { get; set; }
        public ConfirmationType AppConfirmation { get; set; }
        public MessageStatusType RewardsMessage { get; set; }
        public MessageStatusType PaymentTypeMessage { get; set; }
        public ConfirmationType AmountConfirmation { get; set; }
        public bool IsLastPinTry { get; set; }
        public PinEntryStatusType OfflinePinEntry { get; set; }
        public AccountType AccountType { get; set; }
        public SendStatusType AuthRequest { get; set; }
        public AuthResponseType AuthResponse { get; set; }
        public SendStatusType ConfirmationResponse { get; set; }
        public bool IsTransactionCancelled { get; set; }
        public CardDataType CardData { get; set; }
        public CardBlockType CardBlock { get; set; }
        public DetectedErrorType DetectedError { get; set; }
        public bool IsPrematureCardRemoval { get; set; }
        public bool IsCardNotSupported { get; set; }
        public MacVerificationType MacVerification { get; set; }
        public bool IsPostConfirmationWaitStarted { get; set; }
        //Signature
        public SignatureRequestStatus SignatureRequestStatus { get; set; }
        public SendStatusType TransactionPreparationResponse { get; set; }

        public SuspendType SuspendStatus { get; set; }

        public OnlinePinStatus OnlinePinStatus { get; set; }

        public SybenoTransactionStep SybenoTransactionStep { get; set; }
        public CashbackStatus CashbackStatus { get; set; }
        public ContactlessStatus ContactlessStatus { get; set; }
        public ContactlessErrorType ContactlessError { get; set; }

        public CardStatusType CardStatus { get; set; }
    }
}

namespace RalteRen
{
    internal class TransactionContext : IDisposable
    {
        public TerminalState State { get; set; }
        public CardEntryMode CardEntryMode { get; set; }
        public CardPhysicalType CardPhysicalType { get; set; }
        public ReadCardExitType ReadCardExitType { get; set; }
        public ContactlessOutcome ContactlessOutcome { get; set; }
        /// <summary>
        /// Cleared to null by both Reset and Dispose.
        /// </summary>
        public Parameter[] EmvTags { get; set; }
        public ManualResetEvent TxnInitFinished { get; set; }
        public ManualResetEvent CardRemovedEvent { get; set; }
        /// <summary>
        /// Reads and writes go through a private lock, so a cancellation set on one thread is seen
        /// by another thread that polls it. Reset clears it as its last step.
        /// </summary>
        public bool IsCancellationRequested
        {
            get
            {
                lock (_isCancellationRequestedLock)
                {
                    return _isCancellationRequested;
                }
            }
            set
            {
                lock (_isCancellationRequestedLock)
                {
                    _isCancellationRequested = value;
                }
            }
        }
        public ManualResetEvent AuthConfirmEvent { get; set; }
        /// <summary>
        /// Before any assignment it is Accepted, the zero value of ConfirmStatus, which Reset also
        /// restores.
        /// </summary>
        public ConfirmStatus TotalConfirmStatus { get; set; }
        public ManualResetEvent AuthRequestOrError { get; set; }
        public CallbackAsTask<String> OnStatusUpdate { get; set; }
        public bool ProcessingMessageOverriden { get; set; }
        public bool IsReceived3305 { get; set; }
        private bool _isCancellationRequested;
        private readonly object _isCancellationRequestedLock = new object();
        /// <summary>
        /// Creates all four events unsignalled, along with a fresh TerminalState. ReadCardExitType
        /// starts as GoodRead, and OnStatusUpdate stays null until it is assigned.
        /// </summary>
        public TransactionContext()
        {
            TxnInitFinished = new ManualResetEvent(false);
            CardRemovedEvent = new ManualResetEvent(false);
            AuthConfirmEvent = new ManualResetEvent(false);
            AuthRequestOrError = new ManualResetEvent(false);
            ReadCardExitType = ReadCardExitType.GoodRead;

            State = new TerminalState();
        }
        /// <summary>
        /// The finalizer runs the same release path as Dispose but does not suppress finalization.
        /// </summary>
        ~TransactionContext()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Each resource is disposed and then set to null behind a null check, so a second Dispose
        /// does nothing further. State and EmvTags are dropped too, leaving the context unusable.
        /// GC.SuppressFinalize runs only for an explicit Dispose, which stops the finalizer from
        /// repeating the work.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (TxnInitFinished != null)
            {
                TxnInitFinished.Dispose();
                TxnInitFinished = null;
            }
            if (CardRemovedEvent != null)
            {
                CardRemovedEvent.Dispose();
                CardRemovedEvent = null;
            }
            if (AuthConfirmEvent != null)
            {
                AuthConfirmEvent.Dispose();
                AuthConfirmEvent = null;
            }
            if (AuthRequestOrError != null)
            {
                AuthRequestOrError.Dispose();
                AuthRequestOrError = null;
            }
            if (OnStatusUpdate != null)
            {
                OnStatusUpdate.Dispose();
                OnStatusUpdate = null;
            }
            State = null;
            EmvTags = null;

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Prepares the context for another transaction without allocating new events. Each event
        /// is reset to unsignalled so that waiters block again, the TerminalState is replaced
        /// rather than cleared, and the status callback is disposed and removed.
        /// </summary>
        public void Reset()
        {
            State = new TerminalState();
            CardEntryMode = 0;
            CardPhysicalType  = CardPhysicalType.GenericSmartCard;
            ReadCardExitType = 0;
            ContactlessOutcome = ContactlessOutcome.Unknown;
            EmvTags = null;
            TxnInitFinished.Reset();
            CardRemovedEvent.Reset();
            AuthConfirmEvent.Reset();
            TotalConfirmStatus = ConfirmStatus.Accepted;
            AuthRequestOrError.Reset();
            // The callback is read once into a local, so the null check and Dispose act on the
            // same instance.
            var statusUpdate = OnStatusUpdate;
            if (statusUpdate != null)
            {
                statusUpdate.Dispose();
                OnStatusUpdate = null;
            }
            ProcessingMessageOverriden = false;
            IsReceived3305 = false;
            IsCancellationRequested = false;
        }

        /// <summary>
        /// Releases only the status callback and leaves the rest of the context intact; it does
        /// nothing when no callback is set.
        /// </summary>
        public void DisposeOnStatusUpdate()
        {
            var statusUpdate = OnStatusUpdate;
            if (statusUpdate == null) return;

            statusUpdate.Dispose();
            OnStatusUpdate = null;
        }
    }
}
