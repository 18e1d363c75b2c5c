namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// PIN support indicator – prescribing whether PIN should be supported for the current interaction
    /// </summary>
    internal enum PinRequirementsType
    {
        /// <summary>
        /// PIN not required if prompted
        /// </summary>
        PinNotRequired = 0,

        /// <summary>
        /// PIN is required - If device is not PIN capable, should decline this transaction (transaction can be retried with PIN entering if customer have pin capable card)
        /// </summary>
        PinRequired,

        /// <summary>
        /// If device is PIN capable use secure PIN entering, if not bypass onscreen when the device is unable to support such prompting.
        /// </summary>
        PromptPinIfPed
    }
}
