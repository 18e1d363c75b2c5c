namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// The condition that causes list to be treated as a particular method in the CVM list - table 5-1, ARPC Method 1/2/3 and ARPC test event, were all left out.
    /// </summary>
    internal enum CvmConditionType : byte
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 255,
        /// <summary>
        /// Always
        /// </summary>
        Always = 0,
        /// <summary>
        /// UnattendedCash
        /// </summary>
        UnattendedCash,
        /// <summary>
        /// NotCashOrCashback
        /// </summary>
        NotCashOrCashback,
        /// <summary>
        /// CvmSupportedByTerminal
        /// </summary>
        CvmSupportedByTerminal,
        /// <summary>
        /// ManualCash
        /// </summary>
        ManualCash,
        /// <summary>
        /// PurchaseWithCashback
        /// </summary>
        PurchaseWithCashback,
        /// <summary>
        /// CurrencyMatchAppAndUnderX
        /// </summary>
        CurrencyMatchAppAndUnderX,
        /// <summary>
        /// CurrencyMatchAppAndOverX
        /// </summary>
        CurrencyMatchAppAndOverX,
        /// <summary>
        /// CurrencyMatchAppAndUnderY
        /// </summary>
        CurrencyMatchAppAndUnderY,
        /// <summary>
        /// CurrencyMatchAppAndOverY
        /// </summary>
        CurrencyMatchAppAndOverY
    }
}
