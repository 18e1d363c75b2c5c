/*
 * Three units a count can be given in: bytes, hex bytes, or elements.
 */
namespace DeviceFramework.CommonTypes
{
    public enum CountType
    {
        Bytes,
        HexBytes,
        Elements,
    }
}
