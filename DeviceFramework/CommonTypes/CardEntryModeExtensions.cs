namespace DeviceFramework.CommonTypes
{
    public static class CardEntryModeExtensions
    {
        /// <summary>
        /// True for a tap, chip (EMV) or magstripe (MSD) alike.
        /// </summary>
        public static bool IsContactless(this CardEntryMode mode)
        {
            return mode == CardEntryMode.ContactlessEmv || mode == CardEntryMode.ContactlessMsd;
        }
    }
}
