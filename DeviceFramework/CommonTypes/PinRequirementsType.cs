/*
 * Three PIN policies stored as int 0 to 2: not required, required, or PromptPinIfPed.
 */
namespace DeviceFramework.CommonTypes
{
    public enum PinRequirementsType : int
    {
        PinNotRequired = 0,
        PinRequired = 1,
        PromptPinIfPed = 2
    }
}
