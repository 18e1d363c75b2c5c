/*
 * Result categories of a contactless read kept on TransactionContext; Unknown is zero, the
 * default.
 */
namespace RalteRen
{
    public enum ContactlessOutcome
    {
        Unknown,
        OfflineApproved,
        OnlineApproved,
        OnlineRequested,
        NormalDecline,
        TryAnotherInterface,
        EnterPassCodeAndRetap
    }
}
