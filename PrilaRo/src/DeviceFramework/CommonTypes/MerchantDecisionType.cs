namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Merchant decision for response when host connection fails
    /// </summary>
    public enum MerchantDecisionType : byte
    {
        /// <summary>
        /// This is the default behavior where if host fails to respond to OnLine Auth we force TC
        /// </summary>
        RequestTC = 0,

        /// <summary>
        /// We set this option to let host know we would like to use OnLine Auth
        /// </summary>
        ForceOnline = 1,

        /// <summary>
        /// If unable for host to connect focrce decline AAC returned
        /// </summary>
        ForceDeclineAAC = 2

    }
}
