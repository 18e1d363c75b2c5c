namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Type of the Card
    /// </summary>
    public enum CardType
    {
        /// <summary>
        /// Let the card determine it.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Indicates that the card is a credit card (payment happens when bill is paid).
        /// </summary>
        Credit = 1,

        /// <summary>
        /// Indicates that the card is a debit card (purchase cost is deducted from resident account).
        /// </summary>
        Debit = 2,

        /// <summary>
        /// Indicates that the card is a gift card (a card which cannot be used for general purchases or withdrawal of cash. Only certain goods allowed – MCC code define merchant type that the restriction applies for. SSL “gift_card” element must at least identify)
        /// </summary>
        Gift = 3,

        /// <summary>
        /// Indicates that the card is a loyalty card (not normally settled with financial organizations)
        /// </summary>
        Loyalty = 4,

        /// <summary>
        /// Indicates that the card is "Dual" (allows prompt by customer to choose credit or debit or other)
        /// </summary>
        Dual = 5,
        EbtCash = 6,
        EbtFood = 7
    }
}
