/*
 * Holds the settings for one TCP/IP connection as a mutable object with no constructor or
 * validation. Each property reads and writes only its own private field. Until set, the string and
 * array fields are null and the numeric fields are zero.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace DeviceFramework.Communications {
    public class TcpipConfig {
        private String tcpip_address;
        private String tcpip_port;
        private Int32 tcpip_connectionTimeout;
        private Int32 tcpip_delayAfterConnect;
        private Int32 tcpip_sendTimeout;
        private Int32 tcpip_dataReadTimeout;
        private SslProtocols tcpip_encryption;
        private string tcpip_certificateName;
        private X509ChainStatusFlags[] tcpip_ignoreCertErrors;
        private int tcpip_ReceiveBufferSize;
        private int tcpip_SilenceIntervalToFlush;

        public String Address { get => tcpip_address; set => tcpip_address = value; }
        /// <summary>
        /// Kept as text exactly as assigned. Nothing here checks that it is numeric or in the port
        /// range.
        /// </summary>
        public String Port { get => tcpip_port; set => tcpip_port = value; }
        public Int32 ConnectionTimeout { get => tcpip_connectionTimeout; set => tcpip_connectionTimeout = value; }
        public Int32 DelayAfterConnect { get => tcpip_delayAfterConnect; set => tcpip_delayAfterConnect = value; }
        public Int32 SendTimeout { get => tcpip_sendTimeout; set => tcpip_sendTimeout = value; }
        public Int32 DataReadTimeout { get => tcpip_dataReadTimeout; set => tcpip_dataReadTimeout = value; }
        /// <summary>
        /// Until assigned, this is 0, which equals SslProtocols.None.
        /// </summary>
        public SslProtocols Encryption { get => tcpip_encryption; set => tcpip_encryption = value; }
        public string CertificateName { get => tcpip_certificateName; set => tcpip_certificateName = value; }
        /// <summary>
        /// The getter hands back the stored array itself, so changes to its elements affect this
        /// config.
        /// </summary>
        public X509ChainStatusFlags[] IgnoreCertErrors { get => tcpip_ignoreCertErrors; set => tcpip_ignoreCertErrors = value; }
        public int ReceiveBufferSize { get => tcpip_ReceiveBufferSize; set => tcpip_ReceiveBufferSize = value; }
        public int SilenceIntervalToFlush { get => tcpip_SilenceIntervalToFlush; set => tcpip_SilenceIntervalToFlush = value; }
    }
}
