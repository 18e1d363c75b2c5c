namespace DeviceFramework
{
    /// <summary>
    /// Settings a device reads from itself (RalteRen's device configuration): the card type a swiped
    /// card is taken as when the INI file names none, and the terminal's entry capability.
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

        /// <summary>The terminal's POS entry capability, as the device's configuration gives it.</summary>
        public string TerminalType { get; set; }
    }
}
