/*
 * Character code table indexes as int; each value equals the number in its name, so Cti13 is 0x0D
 * and Cti15 is 0x0F, which leaves 10, 11, 12 and 14 unused.
 */
namespace DeviceFramework.Data
{
    public enum CodeTableIndex : int
    {
        Cti01Latin1WesternEuropean = 0x01,
        Cti02Latin2CentralEuropean = 0x02,
        Cti03Latin3SouthEuropean = 0x03,
        Cti04Latin4NorthEuropean = 0x04,
        Cti05LatinCyrillic = 0x05,
        Cti06LatinArabic = 0x06,
        Cti07LatinGreek = 0x07,
        Cti08LatinHebrew = 0x08,
        Cti09Latin5Turkish = 0x09,
        Cti13Latin7BalticRim = 0x0D,
        Cti15Latin9 = 0x0F
    }
}
