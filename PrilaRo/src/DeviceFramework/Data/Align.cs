namespace PrilaRo.DeviceFramework.Data
{
    /// <summary>
    /// Defines left-right alignment
    /// </summary>
    public enum Align
    {
        /// <summary>
        /// Left aligned
        /// </summary>
        Left = 0,

        /// <summary>
        /// Right aligned
        /// </summary>
        Right
    }
}
