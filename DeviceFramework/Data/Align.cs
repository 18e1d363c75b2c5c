namespace DeviceFramework.Data
{
    /// <summary>
    /// Defines alignment.
    /// </summary>
    public enum Align : int
    {
        /// <summary>
        /// Align left.
        /// </summary>
        Left,

        /// <summary>
        /// Align right.
        /// </summary>
        Right
    }
}
