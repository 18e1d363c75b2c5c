/*
 * Interchange categories with explicit int codes 0 to 4, from International to Other.
 */
using System;
namespace DeviceFramework.CommonTypes
{
    // Interchange Type Type
    public enum InterchangeType : int
    {
        International = 0,
        National = 1,
        Private = 2,
        Test = 3,
        Other = 4
    }
}
