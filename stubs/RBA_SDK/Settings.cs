// Stand-in for the connection structs of Ingenico's RBA_SDK (the vendor SDK cannot be had here).
namespace RBA_SDK
{
    public struct SETTINGS_COMM_TIMEOUTS
    {
        public uint ConnectTimeout;
        public uint ReceiveTimeout;
        public uint SendTimeout;
    }

    public struct SETTINGS_ETHERNET
    {
        public string IP;
        public string Port;
    }

    public struct SETTINGS_RS232
    {
        public uint AutoDetect;
        public string ComPort;
        public uint BaudRate;
        public uint DataBits;
        public uint StopBits;
        public uint Parity;
        public uint FlowControl;
    }

    public struct SETTINGS_USB_HID
    {
        public uint autoDetect;
        public uint product_id;
        public uint vendor_id;
    }

    public struct SETTINGS_COMMUNICATION
    {
        public uint interface_id;
        public SETTINGS_ETHERNET ip_config;
        public SETTINGS_RS232 rs232_config;
        public SETTINGS_USB_HID usbhid_config;
    }
}
