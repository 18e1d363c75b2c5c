/*
 * Bundles three strings from one card read into a value that is set once through the constructor
 * and read-only afterwards.
 */
namespace DeviceFramework
{
    using System.Diagnostics;

    [DebuggerDisplay("Pan: '{Pan,nq}'; TrackData: '{TrackData,nq}'; EmvTags: '{EmvTags,nq}'")]
    public class CardTrackInfoType
    {
        #region Public Properties

        public string Pan { get; private set; }

        public string TrackData { get; private set; }

        public string EmvTags { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// No argument is checked, so any of the three may be null or empty.
        /// </summary>
        public CardTrackInfoType(string pan, string trackData, string emvTags)
        {
            Pan = pan;
            TrackData = trackData;
            EmvTags = emvTags;
        }

        #endregion
    }
}
