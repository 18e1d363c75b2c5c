/*
 * Names the states a device command can reach; ICommand.SetFinalized takes one of these as its
 * final status.
 */
namespace DeviceFramework.CommonTypes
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
        ConnectionLost,
        InvalidRequest
    }
}
