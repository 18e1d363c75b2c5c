namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Defines interchange type in use
    /// </summary>
    internal enum InterchangeType
    {
        /// <summary>
        /// International – Visa, Mastercard, Link, Maestro, Interac, Verve, JCB, Discover
        /// </summary>
        International = 0,

        /// <summary>
        /// 2xxx = National - Nets, GIC, U-pay custom, etc.
        /// </summary>
        National,

        /// <summary>
        /// 3xxx = Private - used by some merchants/processors
        /// </summary>
        Private,

        /// <summary>
        /// 9xxx = Test - 9990 = yes - this merchant is test only
        /// </summary>
        Test,

        /// <summary>
        /// 1xxx = Other under international clearing service (specific for each payment system)
        /// </summary>
        Other
    }
}
