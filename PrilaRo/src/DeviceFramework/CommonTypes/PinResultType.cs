namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Digital code pin result result types
    /// </summary>
    public enum PinResultType : byte
    {
        /// <summary>
        /// Indicates that PIN was successfully entered by customer
        /// </summary>
        PinSuccess = 0,

        /// <summary>
        /// Indicates that customer wasn’t allowed to enter PIN for current interaction
        /// </summary>
        PinNotEntered = 1,

        /// <summary>
        /// Indicates that PIN entry failed
        /// </summary>
        PinFailed = 2,

        /// <summary>
        /// Indicates that PIN entry was bypassed
        /// </summary>
        PinBypassed = 3
    }
}
