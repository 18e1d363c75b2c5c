/*
 * Holds the settings for a TCP connection that can optionally be wrapped in SSL/TLS: the remote
 * endpoint, the allowed protocol versions, a certificate file and its passphrase, the server name,
 * timeouts, a read delay and a callback. Each property simply reads and writes its backing field,
 * and the constructor gives every field a default.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace GarveVan
{
    public class Cfg_TCP
    {
        string remoteIP;
        int remotePort;
        bool ssl;
        /// <summary>
        /// SslProtocols is a flags enum, so several protocol versions can be combined in one value
        /// with bitwise OR.
        /// </summary>
        SslProtocols sslProtocol;
        string certPath;
        string passPhrase;
        string serverName;
        int readTimeout;
        int writeTimeout;
        int readDelay;
        /// <summary>
        /// An Action takes no arguments, so this callback can signal that data arrived but cannot
        /// pass the data itself.
        /// </summary>
        Action dataReceivedCallback;

        public string RemoteIP { get => remoteIP; set => remoteIP = value; }
        public int RemotePort { get => remotePort; set => remotePort = value; }
        public bool SSL { get => ssl; set => ssl = value; }
        public SslProtocols SSLProtocol { get => sslProtocol; set => sslProtocol = value; }
        public string CertPath { get => certPath; set => certPath = value; }
        public string PassPhrase { get => passPhrase; set => passPhrase = value; }
        public string ServerName { get => serverName; set => serverName = value; }
        public int ReadTimeout { get => readTimeout; set => readTimeout = value; }
        public int WriteTimeout { get => writeTimeout; set => writeTimeout = value; }
        public int ReadDelay { get => readDelay; set => readDelay = value; }
        public Action DataReceivedCallback { get => dataReceivedCallback; set => dataReceivedCallback = value; }

        public Cfg_TCP()
        {
            // Empty strings leave the remote address, certificate path and passphrase unset, and
            // SSL starts off.
            RemoteIP = "";
            RemotePort = 9001;
            SSL = false;
            // The default allows TLS 1.0, 1.1 and 1.2 together in one flags value.
            SSLProtocol = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls;
            CertPath = "";
            PassPhrase = "";
            ServerName = "VFIMXSERVER";
            ReadTimeout = 5000;
            WriteTimeout = 5000;
            ReadDelay = 0;
            DataReceivedCallback = null;
        }
    }
}
