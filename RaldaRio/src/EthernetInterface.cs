namespace RaldaRio
{
    /// <summary>
    /// Communication parameters for a Ethernet interface.
    /// </summary>
    public class EthernetInterface : CommSettings
    {
        /// <summary>
        /// IP address of a fixed device connected to this ethernet terminal.
        /// </summary>
        public string IP;
        /// <summary>
        /// TCP Port of a fixed device connected to this ethernet terminal.
        /// </summary>
        public string Port;
        /// <summary>
        /// Infon of the class. Sets CommInterface to Ethernet.
        /// </summary>
        public EthernetInterface()
        {
            // IP and Port stay null until set, and Port is kept as text, so it is never
            // range-checked here.
            Interface = CommInterface.Ethernet;
        }
    }
}
