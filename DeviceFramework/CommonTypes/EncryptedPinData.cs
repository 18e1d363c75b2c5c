using System.Collections.Generic;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Encrypted Pin data
    /// </summary>
    public class EncryptedPinData
    {
        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        public ResultType Result { get; set; }
        /// <summary>
        /// Gets or sets the device message.
        /// </summary>
        public string DeviceMessage { get; set; }
        /// <summary>
        /// Gets or sets the pin KSN.
        /// </summary>
        public string PinKsn { get; set; }
        /// <summary>
        /// Gets or sets the pin block.
        /// </summary>
        public string PinBlock { get; set; }

        /// <summary>
        /// A bypass needs a completed result with both KSN and block set to empty strings. Null
        /// values are not treated as bypassed.
        /// </summary>
        public bool IsPinBypassed { get { return Result.IsCompleted && PinKsn == string.Empty && PinBlock == string.Empty; } }


        public List<Parameter> UpdatedTags { get; set; }
    }
}
