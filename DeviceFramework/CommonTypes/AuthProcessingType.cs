namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// This enumeration defines the type/decision for AFD (Authorization and Financial Processing).
    /// ***9223 support***
    /// </summary>
    public enum AuthProcessingType
    {
        /// <summary>
        /// Below X has restriction information to know decision. This repsone is from the card.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Indication of type of processing by card issuer. It is different from issuer default but the same result. This response is from the card.
        /// </summary>
        Issuer,

        /// <summary>
        /// Offline authorization with exceptional conditions defined by issuer. This response is from the card.
        /// </summary>
        IssuerWithExceptions,

        /// <summary>
        /// All other - rfu - Reserved for future/other usage.
        /// </summary>
        Other = 3
    };
}
