namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// CVM condition codes are stored as bytes; Unknown is 0xFF, outside the defined range.
    /// </summary>
    public enum CvmConditionType : byte
    {
        // Unknown
        Unknown = 0xFF,
        // Always
        Always = 0x00,
        // If unattended cash
        UnattendedCash,
        // If not unattended cash and not manual cash and not purchase with cashback
        NotCashOrCashback,
        // If terminal supports the CVM
        CvmSupportedByTerminal,
        // If manual cash
        ManualCash,
        // If purchase with cashback
        PurchaseWithCashback,
        // If transaction is in the application currency and is under X value
        CurrencyMatchAppAndUnderX,
        // If transaction is in the application currency and is over X value
        CurrencyMatchAppAndOverX,
        // If transaction is in the application currency and is under Y value
        CurrencyMatchAppAndUnderY,
        // If transaction is in the application currency and is over Y value
        CurrencyMatchAppAndOverY
    }
}
