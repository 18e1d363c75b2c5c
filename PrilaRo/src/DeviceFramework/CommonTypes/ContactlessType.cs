namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Indicates whether the transaction is legacy contactless with full ICC processing (EMV) or contactless without ICC processing (legacy MSD-mode)
    /// </summary>
    public enum ContactlessType
    {
        /// <summary>
        /// Not contactless transaction (nor a proximity transaction) – default
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates that the contactless transaction uses ICC objects and supports full EMV processing
        /// </summary>
        EMV,

        /// <summary>
        /// Indicates that the contactless transaction does not use ICC objects and just need basic MSD information. Magnetic Stripe
        /// </summary>
        MSD
    }
}
