namespace RaldaRio
{
    /// <summary>
    /// Base class for handling communication interfaces. Holds common connection paramters like timeouts.
    /// </summary>
    public abstract class CommSettings
    {
        /// <summary>
        /// Only subclass constructors within this assembly set the interface type, so every
        /// settings object carries the kind that matches its own fields.
        /// </summary>
        public CommInterface Interface { get; internal set; }
        /// <summary>
        /// Connect timeout for the terminal. 
        /// </summary>
        /// <remarks>
        /// Default is 3000 ms. 
        /// Recomended values:
        /// -RBA: 1000 ms.
        /// -Serial/USB CD: 3000 ms.
        /// </remarks>
        public uint ConnectTimeout;
        /// <summary>
        /// Receive timeout for the terminal.
        /// </summary>
        /// <remarks>
        /// Default is 2000 ms. 
        /// Recomended values:
        /// -RBA: 2000 ms.
        /// -Serial/USB CD: 500 ms.
        /// </remarks>
        public uint ReceiveTimeout;
        /// <summary>
        /// Send timeout for the terminal.
        /// </summary>
        /// <remarks>
        /// Default is 2000 ms. 
        /// Recomended values:
        /// -RBA: 3000 ms.
        /// -Serial/USB CD: 2000 ms.
        /// </remarks>
        public uint SendTimeout;
        /// <summary>
        /// Infon of the base class, with common communication parameters.
        /// </summary>
        public CommSettings()
        {
            // Timeouts are in milliseconds and unsigned, so a negative value cannot be stored;
            // zero is accepted here without any check.
            ConnectTimeout = 3000;
            // The base defaults follow none of the recommended profiles exactly; callers targeting
            // RBA or Serial/USB CD should overwrite these after construction.
            ReceiveTimeout = 2000;
            SendTimeout = 2000;
        }
    }
}
