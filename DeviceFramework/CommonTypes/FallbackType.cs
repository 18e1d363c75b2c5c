using System.Linq;
namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Which fallback applies after a failed card read; None means no fallback.
    /// </summary>
    public enum FallbackType : int
    {
        None = 0,
        FallbackTech = 1,//fallback from contactless to chip card
        FallbackMSR = 2,//fallback to magnetic stripe;
    }
}
