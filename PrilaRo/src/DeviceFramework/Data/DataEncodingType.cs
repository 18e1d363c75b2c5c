namespace PrilaRo.DeviceFramework.Data
{
    /// <summary>
    /// Defines how an array of bytes will be interpreted.
    /// </summary>
    public enum DataEncodingType
    {
        /// <summary>
        /// The number of bytes presented represent an ASCII string with each byte being so.
        /// </summary>
        Ascii = 0,

        /// <summary>
        /// Hex-based encoding indicates that a string "FF" is really a one byte field containing 0xFF.
        /// </summary>
        Hex,

        /// <summary>
        /// This data encoding implies that each byte in the array contains two digits packed into one byte, ie 0x90 = 9 + 0
        /// </summary>
        CompressedNumber,

        /// <summary>
        /// Like compressed number this representation completes in ceil(length of string / 2d) bytes.
        /// </summary>
        PackedBcd,

        /// <summary>
        /// Integer encoding
        /// </summary>
        Integer,

        /// <summary>
        /// Big-endian integer encoding
        /// </summary>
        IntegerBigEnd,

        /// <summary>
        /// Raw binary encoding
        /// </summary>
        Binary,

        /// <summary>
        /// Base64 encoding
        /// </summary>
        Base64
    }
}
