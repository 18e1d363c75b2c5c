/*
 * Outcomes of a confirmation prompt; Receipt.Print prints a copy only on Accepted.
 */
namespace RalteRen
{
    public enum ConfirmStatus
    {
        Accepted = 0,
        Declined = 1,
        Cancelled = 2,
        CancelledByAttendant = 3,
        CardRemoved = 4,
        Timeout = 5,
        Error = 6,
    }
}
