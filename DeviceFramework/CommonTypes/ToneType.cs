namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The tone IDeviceApi.SoundTone plays.
    /// </summary>
    public enum ToneType
    {
        Error = 0,
        Approval = 1
    }
}
