/*
 * Carries a set of device connection settings as mutable properties with no behaviour of its own.
 * The parameterless constructor fills them with empty or sentinel defaults, and the copy
 * constructor duplicates another request property by property.
 */
namespace NorlaZa
{
    public class DeviceConnectRequest
    {

        public string configfile { get; set; }
        public string connectiontype { get; set; }
        public string commport { get; set; }
        public string autodetect { get; set; }
        /// <summary>
        /// A value of -1 in baudrate, databits, stopbits and port means no value was given, because
        /// the default constructor sets each of them to -1.
        /// </summary>
        public int baudrate { get; set; }
        public int databits { get; set; }
        public string parity { get; set; }
        public int stopbits { get; set; }
        public string flowcontrol { get; set; }
        public string productid { get; set; }
        public string vendorid { get; set; }
        public string ip { get; set; }
        public int port { get; set; }
        /// <summary>
        /// Nullable so that null can mean unset, which is different from an explicit true or false.
        /// </summary>
        public bool? ssl { get; set; }
        public string mac_address { get; set; }
        public string profile { get; set; }
        public string DLLclass { get; set; }
        public string vpn_id { get; set; }
        public string vpn_username { get; set; }
        public string vpn_password { get; set; }


        /// <summary>
        /// DLLclass and mac_address are not assigned here, so they stay null, unlike the other
        /// strings, which start empty.
        /// </summary>
        public DeviceConnectRequest()
        {
            configfile = "";
            commport = "";
            connectiontype = "";
            autodetect = "";
            baudrate = -1;
            databits = -1;
            parity = "";
            stopbits = -1;
            flowcontrol = "";
            productid = "";
            vendorid = "";
            ip = "";
            port = -1;
            ssl = null;
            profile = "";
            vpn_id = "";
            vpn_username = "";
            vpn_password = "";
        }

        /// <summary>
        /// Copies all twenty properties one by one; a null source throws NullReferenceException on
        /// the first read.
        /// </summary>
        public DeviceConnectRequest(DeviceConnectRequest source)
        {
            configfile = source.configfile;
            commport = source.commport;
            connectiontype = source.connectiontype;
            DLLclass = source.DLLclass;
            autodetect = source.autodetect;
            baudrate = source.baudrate;
            databits = source.databits;
            parity = source.parity;
            stopbits = source.stopbits;
            flowcontrol = source.flowcontrol;
            productid = source.productid;
            vendorid = source.vendorid;
            ip = source.ip;
            port = source.port;
            ssl = source.ssl;
            mac_address = source.mac_address;
            profile = source.profile;
            vpn_id = source.vpn_id;
            vpn_username = source.vpn_username;
            vpn_password = source.vpn_password;
        }
    }
}
