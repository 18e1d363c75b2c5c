/*
 * Encryption schemes stored as int; VSD is set to 5, so 3 and 4 go unused and Unknown equals 8.
 */
namespace DeviceFramework.CommonTypes
{
    public enum EncryptionType : int
    {
        NoEncryption = 0,
        VSP,
        PKI,
        VSD = 5,
        IngenicoTDES,
        IngenicoOnGuard,
        Unknown
    }
}
