namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// This enum is the result type when trying to read a card
    /// </summary>
    public enum CardReadResultType
    {
        /// <summary>
        /// Error comes first, so default(CardReadResultType) is Error and never Success.
        /// </summary>
        Error,
        Success,
        ApplicationBlocked,
        ChipReaderFailure,
        ChipError,
        BadCard,
        CardNotSupported,
        CandidatesListEmpty,
        TooManyBadSwipes,
        CardRemoved,
        ContactlessError,
        CancelledByCustomer,
        TimedOut,
        PdolRequired,
        CardExpired,
        PromptContactEntry,
        QuickChipFallback,
        BadTrackData,
        CardBlocked,
        ContactlessLimitExceeded,
        DeclinedByTerminal,
        TryAnotherInterface,
     }
}
