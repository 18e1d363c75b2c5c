/*
 * Receipt printing choice: none, customer copy only, or customer and merchant copies.
 */
using System;
namespace DeviceFramework.CommonTypes
{
    // Receipt Type
    public enum ReceiptType : int
    {
        DoNotPrint = 0,
        PrintCustomerCopy = 1,
        PrintCustomerAndMerchantCopies = 2
    }
}
