namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Cryptogram kinds a card can return; RFU marks a value outside the three defined kinds.
    /// </summary>
    public enum CidType
    {/// <summary>
     /// Transaction Certificate
     /// </summary>
        TC,
        /// <summary>
        /// Application Authentication Cryptogram
        /// </summary>
        AAC,
        /// <summary>
        /// Authorization Request Cryptogram
        /// </summary>
        ARQC,
        RFU,
    }
}
