namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// The CVM Method Type according to the EMV spec
    /// </summary>
    public enum CvmMethodType : byte
    {
        /// <summary>
        /// Unknown;
        /// </summary>
        Unknown = 255,

        /// <summary>
        /// Always fails the transaction as a CVM method
        /// </summary>
        FailCvm = 0,

        /// <summary>
        /// Card requires a PIN using method Plaintext PIN offline verification using the ICC.
        /// </summary>
        PinByIccPlain = 1,

        /// <summary>
        /// Card requires enciphered PIN online verification supported by the terminal.
        /// </summary>
        PinOnlineEnciphered = 2,

        /// <summary>
        /// Card requires a signature and also requires a PIN using a plaintext PIN offline verification using the ICC. Verification of the signature is optional, and if it fails, it does not cause the transaction to fail.
        /// </summary>
        PinByIccPlainAndSig = 3,

        /// <summary>
        /// Card requires a PIN using method Enciphered PIN offline verification using the ICC.
        /// </summary>
        PinByIccEnciphered = 4,

        /// <summary>
        /// Card requires a signature and also requires a PIN using an enciphered PIN offline verification using the ICC. Verification of the signature is optional, and if it fails, it does not cause the transaction to fail.
        /// </summary>
        PinByIccEncipheredAndSig = 5,

        /// <summary>
        /// Card requires a Signature using the paper receipt signature process.
        /// </summary>
        Signature = 30,

        /// <summary>
        /// Card requires no CVM (e.g. if the amount is below the contactless limit for the card brand, card can request no CVM).
        /// </summary>
        NoCvm = 31,

        /// <summary>
        /// When / if there is no CVM method applied by the terminal, this is returns
        /// </summary>
        NotPerformed = 63
    }
}
