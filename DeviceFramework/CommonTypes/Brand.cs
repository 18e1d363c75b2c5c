namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Card Brand
    /// </summary>
    public enum Brand
    {
        /// <summary>
        /// Default card brand
        /// </summary>
        Default,

        /// <summary>
        /// Visa card brand
        /// </summary>
        Visa,

        /// <summary>
        /// Mastercard card brand
        /// </summary>
        Mastercard,

        /// <summary>
        /// American express card brand
        /// </summary>
        Amex,

        /// <summary>
        /// Discover card brand
        /// </summary>
        Discover,

        /// <summary>
        /// JCB card brand
        /// </summary>
        JCB,

        /// <summary>
        /// UnionPay card brand
        /// </summary>
        UnionPay,

        /// <summary>
        /// Defense information systems agency card brand
        /// </summary>
        DNA,

        Interac
    }
}
