/*
 * Byte-backed CVM result codes: 0 unknown, 1 failed, 2 successful.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    internal enum CvmResultCodeType : byte
    {
        Unknown = 0,

        Failed = 1,

        Successful = 2
    }
}
