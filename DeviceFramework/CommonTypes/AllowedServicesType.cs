namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Specific limitations, restrictions or service types
    /// </summary>
    public enum AllowedServicesType
    {
        /// <summary>
        /// Indicates that no restrictions apply to transactions and purchases can be made for goods and services, withdrawal of cash, etc.
        /// </summary>
        NoRestrictions = 0,

        /// <summary>
        /// Indicates restrictions apply to cash withdrawals but purchases of goods and services are allowed (exception: Chip CVM list might override the ECommerce indicator)
        /// </summary>
        GoodsAndServicesOnly = 1,

        /// <summary>
        /// Only ATM transactions (e.g. get money from a machine) are allowed.
        /// </summary>
        ATMOnly = 2,

        /// <summary>
        /// "Cash" transactions only. E.g., gold coins or other prepayment accounts...
        /// </summary>
        CashOnly = 3,

        /// <summary>
        /// 11xx = Other under international clearing service (specific for each payment system)
        /// </summary>
        Other = 4
    }
}
