using System;

namespace RaldaRio
{
    /// <summary>
    /// Communication parameters for a Serial and USB Ingenico CD.
    /// </summary>
    public class USBInterface : CommSettings
    {
        /// <summary>
        /// Auto baud rate detection setting.
        /// </summary>
        public AutoDetect AutoDetect;
        /// <summary>
        /// USB reference for product Id of the device.
        /// </summary>
        public UInt16 ProductId;
        /// <summary>
        /// USB reference for vendor Id of the device.
        /// </summary>
        public UInt16 VendorId;
        /// <summary>
        /// Infon of the class. Sets CommInterface to USB.
        /// </summary>
        public USBInterface()
        {
            // Although the summary mentions Serial, this class always reports UsbHid as its
            // interface.
            Interface = CommInterface.UsbHid;
            // Auto detection starts off here, and the product and vendor Ids remain zero until
            // assigned.
            AutoDetect = AutoDetect.Off;
        }
    }
}
