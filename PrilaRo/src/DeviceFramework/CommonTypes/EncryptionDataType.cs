namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// This enumeration defines what type of data has been supplied
    /// </summary>
    public enum EncryptionDataType
    {
        /// <summary>
        /// A machine read of the track data, typically magnetic data from a swipe
        /// </summary>
        TrackData = 1,

        /// <summary>
        /// Machine read data from an EMV chip
        /// </summary>
        EmvData = 2,

        /// <summary>
        /// Manual entry from a keyboard
        /// </summary>
        ManualEntryData = 3
    }
}
