namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Store Decision
    /// </summary>
    public enum MerchantDecisionType : byte {
        /// <summary>
        /// Sign on success with TC
        /// </summary>
        RequestTC = 0,
        /// <summary>
        /// Override set decline 
        /// </summary>
        ForceOnline = 1,
        /// <summary>
        /// Override other options. Immediately decline with AAC.
        /// </summary>
        ForceDeclineAAC=2
    }
}
