/*
 * Card technology used for the transaction: chip (0) or magnetic stripe (1).
 */
namespace DeviceFramework.CommonTypes
{
    // Card Technology
    public enum TechnologyType : int
    {
        Chip = 0,
        MagneticStripe = 1
    }
}
