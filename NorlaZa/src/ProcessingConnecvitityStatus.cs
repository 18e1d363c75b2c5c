/*
 * Two-value status saying whether online processing is down or available.
 */
namespace NorlaZa
{
    public enum ProcessingConnecvitityStatus
    {
        /// <summary>
        /// Implicitly 0, so an unassigned status field reads as down.
        /// </summary>
        OnlineProcessingDown,
        OnlineProcessingAvailable
    }
}
