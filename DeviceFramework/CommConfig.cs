/*
 * Turns a connection request plus INI settings into a serial or TCP/IP device link and keeps it
 * together with per-connection settings. InitializeComm stores the INI and reads the reconnect and
 * time-sync flags. It then calls CreateCommObject, which resolves the link type through
 * GetCommName and hands off to the serial or TCP/IP factory. Each factory lays request values over
 * INI values, turns text settings into enum values through the static parser helpers, and builds
 * the comm object with the shared logger. URLs and proxy are set separately through UpdateUrls,
 * and Dispose releases the link and drops the INI, proxy and logger references.
 */
using DeviceFramework.CommonTypes;
using DeviceFramework.Communications;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace DeviceFramework
{
    /// <summary>
    /// Builds the device link for one connection request. Each setting is taken from the request
    /// when it is set there, otherwise from the INI file, otherwise from a fixed default. Comm
    /// stays null until InitializeComm succeeds.
    /// </summary>
    public class CommConfig : IDisposable
    {
        // ===============================================
        //	   NESTED CLASSES
        // ===============================================
        public class ProxySettings
        {
            /// <summary>
            /// When true, callers are meant to use the system proxy. Proxy holds an explicit one;
            /// nothing in CommConfig reads either value.
            /// </summary>
            public bool   UseDefaultProxy { get; set; }
            public IWebProxy Proxy { get; set; }
        }

        // ===============================================
        //	   MEMBERS
        // ===============================================
        private IniConfig							Ini		{ get; set; }
        /// <summary>
        /// Handed to the serial or TCP/IP comm object at creation, so that object logs through the
        /// same logger.
        /// </summary>
        private Logger								Log		{ get; set; }
        public IDeviceComm							Comm	{ get; private set; }
        public string								Name	{ get; private set; }
        public string								TransUrl { get; private set; }
        public string								StatsUrl { get; private set; }
        public ProxySettings						Proxy { get; private set; }
        public bool									IsAutomaticReconnect { get; private set; }
        /// <summary>
        /// Unlike the other flags this one is publicly settable, but InitializeComm overwrites it
        /// from the INI, so a value set before that call is lost.
        /// </summary>
        public bool									SyncTimeOnConnect { get; set; }

        // ===============================================
        //	 CONSTRUTOR, DE-CONSTRUCTOR
        // ===============================================
        
        public CommConfig(Logger log)
        {
            // Only the logger is set here; Ini and Comm stay null until InitializeComm runs.
            Log = log;
        }
        
        public void InitializeComm(IniConfig ini, NorlaZa.DeviceConnectRequest connectionRequest)
        {
            // Ini must be assigned before CreateCommObject, since every fallback below reads it.
            Ini = ini;
            // Both flags default to true when the INI has no entry.
            IsAutomaticReconnect = Ini.GetBoolean("Device", "AutomaticReconnect", true);
            SyncTimeOnConnect    = Ini.GetBoolean("Device", "SyncTimeOnConnect",  true);

            // If the request or INI holds an unknown type or a bad setting, the ErrorException
            // propagates and Comm keeps its previous value, null on first use, while Ini and both
            // flags are already updated.
            Comm = CreateCommObject(connectionRequest);
        }

        public void Dispose()
        {
            // Calling Dispose twice is harmless, because Comm is then null and fails the
            // IDisposable test.
            if (Comm is IDisposable dc)
                dc.Dispose();

            // Clearing the references lets later code detect a disposed instance by Comm being
            // null.
            Comm  = null;
            Ini   = null;
            Proxy = null;
            Log   = null;
        }

        /// <summary>
        /// Stores the values as given, without validation. CommConfig only exposes them through its
        /// properties and never uses them to build the link.
        /// </summary>
        public void UpdateUrls(string transUrl, string statsUrl, ProxySettings proxy)
        {
            TransUrl = transUrl;
            StatsUrl = statsUrl;
            Proxy    = proxy;
        }

        // ===============================================
        //	   PRIVATE METHODS
        // ===============================================
        private IDeviceComm CreateCommObject(NorlaZa.DeviceConnectRequest connectionRequest)
        {
            // Name is always "Serial" or "TCPIP" here, because GetCommName throws for anything
            // else.
            Name = GetCommName(connectionRequest);

            switch (Name)
            {
                case "Serial": return GetSerialCommObject(connectionRequest);
                case "TCPIP":  return GetTcpIpCommObject( connectionRequest);
            }

            throw new ErrorException("2", "Error",
                    string.Format("Communication initialization failed, the type of the comm '{0}' is not supported.", connectionRequest.connectiontype.Trim()),
                    CommandStatusType.InternalFailure, "", "E");
        }

        private IDeviceComm GetTcpIpCommObject(NorlaZa.DeviceConnectRequest req)
        {
            try
            {
                // An empty request ip means the address was not given. A whitespace-only one is
                // not empty, so it skips the INI and then fails the check below.
                string address  = !string.IsNullOrEmpty(req.ip)   ? req.ip                       : Ini.GetString ("TCPIP", "Address",  "");
                if (string.IsNullOrWhiteSpace(address)) 
                    throw new ErrorException("2", "Error", "TCP/IP initialization failed. The connection address is not provided in the request or INI.",
                                                            CommandStatusType.InternalFailure, "", "E");
                else 
                    address = address.Trim();

                // Only Address, Port and Encryption depend on the request; every other setting
                // comes from the INI or its default.
                TcpipConfig tcpConfig = new TcpipConfig
                {
                    Address				 = address,
                    Port				 = req.port != 0 ? req.port.ToString()      : Ini.GetInt("TCPIP", "Port", 12000).ToString(),
                    ConnectionTimeout	 = Ini.GetInt("TCPIP", "ConnectionTimeout", 3000),
                    DelayAfterConnect	 = Ini.GetInt("TCPIP", "DelayAfterConnect", 100),
                    SendTimeout			 = Ini.GetInt("TCPIP", "SendTimeout",       3000),
                    DataReadTimeout		 = Ini.GetInt("TCPIP", "DataReadTimeout",   0),
                    Encryption			 = (req.ssl == false) 
                                               ? SslProtocols.None 
                                               : GetSslProtocolFromStr(Ini.GetString("TCPIP", "Encryption", "tls12")),
                    CertificateName		 = Ini.GetString("TCPIP", "CertificateName", "").Trim(),
                    IgnoreCertErrors	 = Ini.GetString("TCPIP", "IgnoreCertErrors", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(GetSslErrorFromStr).ToArray(),
                    ReceiveBufferSize    = Ini.GetInt("TCPIP", "ReceiveBufferSize", 4096),
                    SilenceIntervalToFlush = Ini.GetInt("TCPIP", "SilenceIntervalToFlush", 200)
                };
                
                return new DeviceCommTcpip(tcpConfig, Log);
            }
            catch (ErrorException)
            {
                throw; // ignore this ErrorException and throw directly
            }
            catch (Exception ex)
            {
                // Wraps everything else, such as an ApplicationException from the SSL parsers or a
                // failure inside the DeviceCommTcpip constructor, so callers only ever see
                // ErrorException, with the original message appended.
                throw new ErrorException("2", "Error", "TCP/IP initialization failed. " + ex.Message, CommandStatusType.InternalFailure, "", "");
            }
        }

        private IDeviceComm GetSerialCommObject(NorlaZa.DeviceConnectRequest req)
        {
            try
            {
                // Numeric request fields use -1 as the unset marker and string fields use null or
                // empty. For example baudrate -1 with no INI entry gives 115200. A port name from
                // the request is used untrimmed, but one from the INI is trimmed.
                return new DeviceCommSerial(new SerialPortConfig
                {
                    PortName         = !string.IsNullOrEmpty(req.commport)   ? req.commport             : Ini.GetString("Serial", "Port", "COM9").Trim(),
                    BaudRate         = req.baudrate  != -1 ? req.baudrate                               : Ini.GetInt("Serial", "Baudrate", 115200),
                    DataBits         = req.databits  != -1 ? req.databits                               : Ini.GetInt("Serial", "DataBits", 8),
                    StopBits         = GetStopBitsFromInt(req.stopbits != -1 ? req.stopbits             : Ini.GetInt("Serial", "StopBits", 1)),
                    Parity           = GetParityFromStr(  !string.IsNullOrEmpty(req.parity)   ? req.parity                        : Ini.GetString("Serial", "Parity", "none")),
                    Handshake        = GetHandshakeFromStr(!string.IsNullOrEmpty(req.flowcontrol) ? req.flowcontrol             : Ini.GetString("Serial", "Handshake", "none")),
                    DataReadTimeout  = Ini.GetInt("Serial", "DataReadTimeout",  0),
                    DataWriteTimeout = -1
                }, Log);
            }
            catch (Exception ex)
            {
                // Catches everything, including the ApplicationException from the stop bits,
                // parity and handshake parsers, so a bad setting like StopBits 3 surfaces as
                // "Serial initialization failed. ..." in an ErrorException.
                throw new ErrorException("2", "Error", "Serial initialization failed. " + ex.Message, CommandStatusType.InternalFailure, "", "E");
            }
        }

        private string GetCommName(NorlaZa.DeviceConnectRequest req)
        {
            // The request type is compared trimmed and case-insensitive. An empty one falls back
            // to the INI entry Device/ConnectionType.
            var name = req.connectiontype.Trim().ToLower();
            
            // The request value was already trimmed, so a type of only spaces also counts as empty
            // and falls through to the INI.
            if (string.IsNullOrEmpty(name))
                name = Ini.GetString("Device", "ConnectionType", "")?.Trim().ToLower(); // "Serial" "TCPIP"
            // For example a request type " TCP/IP " becomes "tcp/ip" and maps to "TCPIP".
            switch (name)
            {
                case "serial": return "Serial";
                // "tcpip" and "tcp/ip" are both accepted and normalized to "TCPIP", the value
                // CreateCommObject switches on.
                case "tcpip": 
                case "tcp/ip": return "TCPIP";
            }

            // A type that is still blank after both sources gets its own message. Any other value
            // is echoed back.
            throw new ErrorException("2", "Error", 
                                     string.IsNullOrWhiteSpace(name) ? "The connection type is not set in the request or INI." : $"Invalid connection type '{name}'.",
                                     CommandStatusType.InternalFailure, "", "E");
        }

        // ===============================================
        //	   PRIVATE HELPER METHODS
        // ===============================================
        private static StopBits GetStopBitsFromInt(int stopBits)
        {
            // Only 1 and 2 are accepted, so 0 or 1.5 stop bits cannot be configured.
            switch (stopBits)
            {
                // The value comes either from the request or from the INI; a request value of -1
                // means the INI entry, default 1, is used.
                case 1: return StopBits.One;
                case 2: return StopBits.Two;
            }

            throw new ApplicationException(string.Format("The specified Stopbits '{0}' parameter, for the serial is not supported.", stopBits));
        }

        private static Parity GetParityFromStr(string parity)
        {
            // Null, blank, "0", "n", "no" and "none" all mean no parity. Matching ignores case and
            // surrounding spaces.
            switch (parity?.Trim().ToLower())
            {
                case null:
                case ""    : 
                case "0"   : 
                case "n"   : 
                case "no"  : 
                case "none": return Parity.None;
                case "odd" : return Parity.Odd;
                case "even": return Parity.Even;
                case "mark" : return Parity.Mark;
                case "space": return Parity.Space;
            }

            throw new ApplicationException(string.Format("The specified Parity '{0}' parameter, for the serial is not supported.", parity));
        }

        private static Handshake GetHandshakeFromStr(string handshake)
        {
            // Empty and negative words are matched exactly as in GetParityFromStr, so "No" and "
            // none " both give Handshake.None.
            switch (handshake?.Trim().ToLower())
            {
                case null:
                case ""    : 
                case "0"   : 
                case "n"   : 
                case "no"  : 
                case "none": return Handshake.None;
                // "hardware" is an alias for RTS/CTS. Software (XOn/XOff) flow control is not
                // accepted and throws.
                case "requesttosend":
                case "hardware": return Handshake.RequestToSend;
            }

            throw new ApplicationException(string.Format("The specified Handshake (Flowcontrol) '{0}' parameter, for the serial is not supported.", handshake));
        }

        private static SslProtocols GetSslProtocolFromStr(string sslProtocol)
        {
            // Only SSL 3 and TLS 1.2 can be chosen. Names such as "tls" or "tls11" throw.
            switch (sslProtocol?.Trim().ToLower())
            {
                // Only reached when the request asks for SSL, so these cases let the INI switch
                // encryption off even then.
                case null:
                case ""    :
                case "0"   :  
                case "n"   :  
                case "no"  :  
                case "none": return SslProtocols.None;
                case "ssl3": return SslProtocols.Ssl3;
                case "tls12": return SslProtocols.Tls12;
            }

            throw new ApplicationException(string.Format("The specified SSL protocol '{0}' parameter, for TCP/IP is not supported.", sslProtocol));
        }

        private static X509ChainStatusFlags GetSslErrorFromStr(string sslError)
        {
            // No null check is needed, because entries come from String.Split, which never yields
            // null.
            switch (sslError.Trim().ToLower())
            {
                case "noerror": return X509ChainStatusFlags.NoError;
                case "nottimevalid": return X509ChainStatusFlags.NotTimeValid;
                case "nottimenested": return X509ChainStatusFlags.NotTimeNested;
                case "revoked": return X509ChainStatusFlags.Revoked;
                case "notsignaturevalid": return X509ChainStatusFlags.NotSignatureValid;
                case "notvalidforusage": return X509ChainStatusFlags.NotValidForUsage;
                case "untrustedroot": return X509ChainStatusFlags.UntrustedRoot;
                case "revocationstatusunknown": return X509ChainStatusFlags.RevocationStatusUnknown;
                case "cyclic": return X509ChainStatusFlags.Cyclic;
                case "invalidextension": return X509ChainStatusFlags.InvalidExtension;
                case "invalidpolicyconstraints": return X509ChainStatusFlags.InvalidPolicyConstraints;
                case "invalidbasicconstraints": return X509ChainStatusFlags.InvalidBasicConstraints;
                case "invalidnameconstraints": return X509ChainStatusFlags.InvalidNameConstraints;
                case "hasnotsupportednameconstraint": return X509ChainStatusFlags.HasNotSupportedNameConstraint;
                case "hasnotdefinednameconstraint": return X509ChainStatusFlags.HasNotDefinedNameConstraint;
                case "hasnotpermittednameconstraint": return X509ChainStatusFlags.HasNotPermittedNameConstraint;
                case "hasexcludednameconstraint": return X509ChainStatusFlags.HasExcludedNameConstraint;
                case "partialchain": return X509ChainStatusFlags.PartialChain;
                case "ctlnottimevalid": return X509ChainStatusFlags.CtlNotTimeValid;
                case "ctlnotsignaturevalid": return X509ChainStatusFlags.CtlNotSignatureValid;
                case "ctlnotvalidforusage": return X509ChainStatusFlags.CtlNotValidForUsage;
                case "offlinerevocation": return X509ChainStatusFlags.OfflineRevocation;
                case "noissuancechainpolicy": return X509ChainStatusFlags.NoIssuanceChainPolicy;
            }

            // Reached by blank entries as well as by misspelled names, because a trimmed blank
            // becomes "" and no case matches it.
            throw new ApplicationException(string.Format("The specified SSL protocol error '{0}', for TCP/IP is not supported.", sslError));
        }
    }
}
