namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// How the card was entered.
    /// </summary>
    public enum CardEntryMode
    {
        Unknown,
        ContactEmv,
        ContactlessEmv,
        ContactlessMsd,
        Keyed,
        Msr
    }
}
