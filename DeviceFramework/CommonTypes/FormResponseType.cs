/*
 * Names three form response kinds: none, first response, or key entry.
 */
namespace DeviceFramework.CommonTypes
{
    public enum FormResponseType
    {
        None,
        FirstResponse,
        KeysEntry
    }
}
