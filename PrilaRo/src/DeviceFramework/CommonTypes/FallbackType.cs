namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// Advised Fallback Request type:
    /// </summary>
    public enum FallbackType
    {
        /// <summary>
        /// Indicates that normal processing of the technology trigged for processing is going to happen (no fallback request)
        /// </summary>
        None = 0,

        /// <summary>
        /// FallbackTech has no summary of its own; the name marks the technology-fallback request,
        /// the counterpart of FallbackMSR.
        /// </summary>
        FallbackTech,

        /// <summary>
        /// Indicates that current interaction type is legacy magstripe and should try fallback with EMV/contactless chip in next cycle (condition happens, for example, when MSD chip is not supported by device)
        /// </summary>
        FallbackMSR
    }
}
