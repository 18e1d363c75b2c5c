/*
 * Carries serial port settings as mutable properties with defaults set by the constructor; the
 * setters store any value without checks.
 */
using System;
using System.IO.Ports;

namespace GarveVan
{
    /// <summary>
    /// Plain holder of serial link settings, as Cfg_TCP is for TCP. ComPort is the number of the
    /// port, so 3 means COM3.
    /// </summary>
    public class Cfg_COM
    {
        int comPort;
        int baudRate;
        int dataBits;
        StopBits stopBits;
        Parity parity;
        Handshake handshake;
        Action dataReceivedCallback;

        public int ComPort { get => comPort; set => comPort = value; }
        public int BaudRate { get => baudRate; set => baudRate = value; }
        public int DataBits { get => dataBits; set => dataBits = value; }
        public StopBits StopBits { get => stopBits; set => stopBits = value; }
        public Parity Parity { get => parity; set => parity = value; }
        public Handshake Handshake { get => handshake; set => handshake = value; }
        /// <summary>
        /// The callback takes no arguments, so it signals an event but carries no received data;
        /// null, the default, means none is set.
        /// </summary>
        public Action DataReceivedCallback { get => dataReceivedCallback; set => dataReceivedCallback = value; }

        public Cfg_COM()
        {
            // A new instance describes port 1 at 115200 baud with 8 data bits, one stop bit, no
            // parity and no flow control.
            ComPort = 1;
            BaudRate = 115200;
            DataBits = 8;
            StopBits = StopBits.One;
            Parity = Parity.None;
            Handshake = Handshake.None;
            DataReceivedCallback = null;
        }
    }
}
