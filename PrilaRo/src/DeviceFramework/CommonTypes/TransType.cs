namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// The values are protocol byte codes rather than a sequence, so adding a member needs its
    /// explicit wire value.
    /// </summary>
    public enum TransType : byte
    {
        /// <summary>
        /// Authorization of a sale for the amount specified in the SetPaymentType. Ex- Display this total amount: [TransactionLabel] $10.00
        /// </summary>
        Sale = 0x00,

        /// <summary>
        /// Authorization of a refund for the amount specified in the SetPaymentType. Ex Display this total amount: [TransactionLabel] $10.00
        /// </summary>
        Refund = 0x20,

        /// <summary>
        /// Authorization of a sale specified in the purchase amount (Purch), a Cashback amount (Cash), and a Total (Total). Ex- Display this transaction breakdown: Total: $7.50 Cashback: $10.00
        /// </summary>
        Cashback = 0x09,

        /// <summary>
        /// VoidSale is the same as Refund except that authorization of this request is performed at a reversing sale transaction and not at a goods returned transaction as specified by using token 00.
        /// </summary>
        VoidSale = 0x22,

        /// <summary>
        /// VoidRefund is the same as Sale except that authorization of this request is performed at a reversing goods returned transaction and not at a sale transaction as specified by using token 20.
        /// </summary>
        VoidRefund = 0x02,

        /// <summary>
        /// Resets a payment type to disabled
        /// </summary>
        Disabled = 0xFF

    }

    /// <summary>
    /// Undefined is 0, so an unset result never reads as Approved; DeclinedByChip and
    /// ApprovedByChip keep card decisions separate from host decisions.
    /// </summary>
    public enum TransactionResult
    {
        Undefined = 0,
        Approved,
        Declined,
        Error,
        BadPin,
        PinTryExceeded,
        UnableToConnect,
        VoiceReferral,
        DeclinedByChip,
        ApprovedByChip
    }

}
