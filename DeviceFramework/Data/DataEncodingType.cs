namespace DeviceFramework.Data
{
    /// <summary>
    /// Data encoding type
    /// </summary>
    public enum DataEncodingType : int 
    {
        /// <summary>
        /// Ascii data encoding.
        /// </summary>
        Ascii,

        /// <summary>
        /// Hexadecimal data encoding.
        /// </summary>
        Hex,

        /// <summary>
        /// Compressed_Number encoding.
        /// </summary>
        CompressedNumber,

        /// <summary>
        /// Packed_BCD encoding.
        /// </summary>
        PackedBcd,

        /// <summary>
        /// Integer binary data encoding.
        /// </summary>
        Integer,

        /// <summary>
        /// Integer binary data encoding (big end).
        /// </summary>
        IntegerBigEnd,

        /// <summary>
        /// Binary data encoding (CASE II).
        /// </summary>
        Binary,

        /// <summary>
        /// Base64 data encoding.
        /// </summary>
        Base64
    }
}
