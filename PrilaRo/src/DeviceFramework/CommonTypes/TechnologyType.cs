namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Magnetic stripe also covers chip fallback tracks and contactless MSD tracks, not only
    /// swipes.
    /// </summary>
    internal enum TechnologyType
    {
        /// <summary>
        /// EMV chip are including contact and contactless chip card
        /// </summary>
        Chip = 0,

        /// <summary>
        /// Mangtic are including tracks from IPP (or from chip in case of fallback) and MSD tracks from contactless card.
        /// </summary>
        MagneticStripe
    }
}
