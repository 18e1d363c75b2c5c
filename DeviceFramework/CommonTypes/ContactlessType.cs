/*
 * Contactless card mode, EMV or MSD, with None when there is no contactless mode.
 */
namespace DeviceFramework.CommonTypes
{
    public enum ContactlessType
    {
        None,
        EMV,
        MSD
    }
}
