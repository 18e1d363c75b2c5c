namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// CVM method codes as bytes; values between the explicit ones follow implicitly, so order
    /// matters.
    /// </summary>
    public enum CvmMethodType : byte
    {
        // Unknown
        Unknown = 0xFF,
        // Fail CVM processing
        FailCvm = 0x00,
        // Plaintext PIN verification performed by ICC
        PinByIccPlain,
        // Online Enciphered PIN
        PinOnlineEnciphered,
        // Plaintext PIN verification performed by ICC and signature (paper)
        PinByIccPlainAndSig,
        // Enciphered PIN verification performed by ICC
        PinByIccEnciphered,
        // Enciphered PIN verification performed by ICC and signature (paper)
        PinByIccEncipheredAndSig,
        // Signature (paper)
        Signature = 0x1E,
        // No CVM required
        NoCvm,
        // CVM condition is satisfied but the
        // PIN was not entered because the terminal was unable to process the PIN pad  
        NotPerformed = 0x3F
    }
}
