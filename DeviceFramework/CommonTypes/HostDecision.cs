using System;
namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Host Decision Type
    /// </summary>
    public enum HostDecision : byte
    {
        /// <summary>
        /// Host outcome codes are bytes 0 to 3; the last two both mean the host was unreachable.
        /// </summary>
        HostAuthorized = 0,
        HostDeclined = 1,
        /// <summary>
        /// POS device cannot connect to host
        /// </summary>
        FailedToConnect = 2,
        /// <summary>
        /// POS can not connect to host and terminal Merchant Decision type setting is set to ForceDeclineAAC
        /// </summary>
        UnableToConnectForceDeclineAAC = 3
    }
}
