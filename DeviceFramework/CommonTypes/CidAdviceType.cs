namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// None means no advice information was given; NoInformationGiven is a separate value that
    /// carries its own meaning, so do not merge the two.
    /// </summary>
    public enum CidAdviceType
    {
        /// <summary>
        /// No advice information given
        /// </summary>
        None = 0,

        /// <summary>
        /// No information given.
        /// </summary>
        NoInformationGiven,

        /// <summary>
        /// Service not allowed.
        /// </summary>
        ServiceNotAllowed,

        /// <summary>
        /// PIN Try Limit exceeded.
        /// </summary>
        PinTryLimitExceeded,

        /// <summary>
        /// Issuer Authentication failed.
        /// </summary>
        IssuerAuthFailed,

        /// <summary>
        /// All others
        /// </summary>
        RFU
    };
}
