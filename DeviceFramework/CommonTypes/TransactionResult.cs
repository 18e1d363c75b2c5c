/*
 * Final transaction outcome as int; Undefined is 0, and chip decisions (DeclinedByChip 9,
 * ApprovedByChip 10) are kept apart from the general Approved and Declined.
 */
namespace DeviceFramework.CommonTypes
{
    public enum TransactionResult : int
    {
        Undefined = 0,
        Approved = 1,
        ApprovedPartially = 2,
        Declined = 3,
        Error = 4,
        InvalidPin = 5,
        PinTryExceeded = 6,
        UnableToConnect = 7,
        VoiceReferral = 8,
        DeclinedByChip = 9,
        ApprovedByChip = 10
    }
}
