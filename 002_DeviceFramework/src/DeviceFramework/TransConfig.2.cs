namespace DeviceFramework
{
    /// <summary>
    /// The card type a swiped card is taken as, when the device has a preference of its own and the
    /// INI file names none (RalteRen's device settings).
    /// </summary>
    public partial class TransConfig
    {
        public enum PreferredCardType
        {
            None,
            Credit,
            Debit,
        }

        public bool MsrPreferredCardTypeSetInIni { get; set; }

        public PreferredCardType MsrPreferredCardType { get; set; }
    }
}
