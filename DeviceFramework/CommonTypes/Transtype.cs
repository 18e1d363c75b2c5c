/*
 * Transaction kinds as explicit byte codes, with 0xFF marking Disabled.
 */
namespace DeviceFramework.CommonTypes
{
    public enum TransType : byte
    {
        Sale = 0x00,
        Refund = 0x20,
        Cashback = 0x09,
        VoidSale = 0x22,
        VoidRefund = 0x02,
        Disabled = 0xFF
    }
}
