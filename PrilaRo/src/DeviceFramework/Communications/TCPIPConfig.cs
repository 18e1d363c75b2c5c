using System;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace PrilaRo.DeviceFramework.Communications
{
    /// <summary>
    /// These are settings for one TCP/IP peer connection. The timeouts are in milliseconds, and the
    /// port is kept as a string.
    /// </summary>
    public class TcpipConfig
    {
        /// <summary>
        /// Peer address to connect to.
        /// </summary>
        public String Address { get; set; }
        /// <summary>
        /// Port number to connect to.
        /// </summary>
        public String Port { get; set; }
        /// <summary>
        /// Timeout in milliseconds for connecting to the peer.
        /// </summary>
        public Int32 ConnectionTimeout { get; set; }
        /// <summary>
        /// Timeout in milliseconds for sending a piece of data.
        /// </summary>
        public Int32 SendTimeout { get; set; }
        /// <summary>
        /// Timeout in milliseconds for receiving a piece of data from the peer. Since TCPIP
        /// is a streaming protocol not a packet based, the data can be send in pieces, and
        /// receiving the first piece of data triggers the waiting timeout for the whole packet
        /// from the peer. If peer doesn't send any more data witing this timeout, the whole chunk
        /// of data will be considered as the reciving result.
        /// </summary>
        public Int32 DataReadTimeout { get; set; }
        /// <summary>
        /// The SSL/TLS protocol used to encrypt the connection to the peer.
        /// </summary>
        public SslProtocols Encryption { get; set; }
        /// <summary>
        /// the name of the certificate owner. If set to 'null', won't check a name
        /// on the certificate.
        /// </summary>
        public String CertificateName { get; set; }
        /// <summary>
        /// The certificate chain status errors that are ignored while validating
        /// server certificates of the peer.
        /// </summary>
        public X509ChainStatusFlags[] IgnoreCertErrors { get; set; }
        /// <summary>
        /// Receive buffer size. Sets in the 'TcpClient.ReceiveBufferSize' property.
        /// </summary>
        public int ReceiveBufferSize { get; set; }
        /// <summary>
        /// Interval of silence from Comm, that indicates that peer have stop sending the data an enables
        /// to move the carret, that reads the peer response by chunks, to the beginning of the buffer.
        /// </summary>
        public Int32 SilenceIntervalToFlush { get; set; }
    }
}
