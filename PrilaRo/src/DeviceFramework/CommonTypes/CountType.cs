namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// This enumeration declares to which value CountAttribute refers as follows:
    /// </summary>
    /// <remarks>
    /// <para>Bytes - raw bytes in underlying Data field</para>
    /// <para>HexBytes - number of hex-equivalent bytes from the underlying Data field as text (e.g. 5 hex bytes are coded as 0A 0B 0C 0D 0E when raw and the count will be 10 when double-formatted as text)</para>
    /// <para>Elements - number of logical elements stored in underlying Data field (e.g. in a list)</para>
    /// </remarks>
    public enum CountType
    {
        /// <summary>
        /// Example: five raw bytes give a Bytes count of 5 but a HexBytes count of 10, because each
        /// byte is written as two text characters.
        /// </summary>
        Bytes,
        HexBytes,
        Elements,
    }
}
