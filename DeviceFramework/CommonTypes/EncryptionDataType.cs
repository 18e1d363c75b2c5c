namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Numeric codes start at 1, so 0 is not a valid encrypted data kind.
    /// </summary>
    public enum EncryptionDataType : int
    {
        /// <summary>
        /// TDES encryption for track data as defined in EST 3.5.1
        /// </summary>
        TrackData = 1,
        /// <summary>
        /// TDES encryption for EMV data as defined in EST 3.5.2
        /// </summary>
        EmvData = 2,
        /// <summary>
        /// TDES encryption for Manual Entry Mode (EST 3.5.3)
        /// </summary>
        ManualEntryData = 3
    }
}
