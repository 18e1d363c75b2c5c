/*
 * Lists command status values: Processing, or an outcome such as Completed, Cancelled, Rejected or
 * LostConnection.
 */
namespace PrilaRo.DeviceFramework.CommonTypes
{
    public enum CommandStatusType
    {
        Processing,
        Completed,
        Cancelled,
        CancelledByAttendant,
        InvalidResponse,
        InternalFailure,
        Rejected,
        NoResponse,
        LostConnection,
        InvalidRequest,
    }
}
