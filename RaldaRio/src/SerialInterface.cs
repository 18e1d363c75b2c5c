namespace RaldaRio
{
    /// <summary>
    /// Communication parameters for a Serial and USB Ingenico CD.
    /// </summary>
    public class SerialInterface : CommSettings
    {
        /// <summary>
        /// COM port name. Usually COMx system settings.
        /// </summary>
        public string ComPort;
        /// <summary>
        /// Auto baud rate detection setting.
        /// </summary>
        public AutoDetect AutoDetect;
        /// <summary>
        /// Baud rate for serial comunication.
        /// </summary>
        public BaudRate BaudRate;
        /// <summary>
        /// Number of data bits for serial comunication.
        /// </summary>
        public DataBits DataBits;
        /// <summary>
        /// Stop bits settings for serial comunication.
        /// </summary>
        public StopBits StopBits;
        /// <summary>
        /// Parity checking settings for serial comunication.
        /// </summary>
        public Parity Parity;
        /// <summary>
        /// Flow control settings for serial comunication.
        /// </summary>
        public FlowControl FlowControl;
        /// <summary>
        /// Infon of the class. Sets CommInterface to Serial.
        /// </summary>
        public SerialInterface()
        {
            // Unlike the USB settings, serial starts with auto detection on, so the baud rate
            // field is left at its enum default.
            Interface = CommInterface.Serial;
            // The data bits, stop bits, parity and flow control fields are also left at their enum
            // defaults and must be set explicitly when detection is off.
            AutoDetect = AutoDetect.On;
        }
    }
}
