namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// TC is 0, so a default-initialised value reads as accepted by the card.
    /// </summary>
    internal enum CidType
    {
        /// <summary>
        /// Accepted by card
        /// </summary>
        TC = 0,

        /// <summary>
        /// Declined by card
        /// </summary>
        AAC,

        /// <summary>
        /// Online request by card
        /// </summary>
        ARQC,

        /// <summary>
        /// Reserved for Future use
        /// </summary>
        RFU
    };
}
