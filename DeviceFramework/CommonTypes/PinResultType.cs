/*
 * Outcome of PIN entry as a byte, from 0 for success to 4 for Unknown.
 */
namespace DeviceFramework.CommonTypes
{
    //PIN result
    public enum PinResultType : byte
    {
        PinSuccess = 0,
        PinNotEntered = 1,
        PinFailed = 2,
        PinBypassed=3,
        Unknown =4
    }
}
