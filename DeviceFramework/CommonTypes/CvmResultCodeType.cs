using System;
namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// CVM Results Code Type
    /// </summary>
    // final result codes (EMV Book 4 section 6.3.9.4
    public enum CvmResultCodeType : byte
    {
        //not received or invalid
        Unknown = 0x00,
        /// <summary>
        /// Unknown (0x00) covers a result that was not received or was invalid.
        /// </summary>
        Failed = 0x01,
        Successful = 0x02
    }
}
