using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using TalsaNex;
using NorlaZa;
using System.Reflection.Emit;
using XMLTools = NorlaZa.Converters;
using System.Threading.Tasks;
using System.Threading;

namespace ObteVex
{
   public class Hardware:IHardware, IDisposable
   {
      #region Fields and Constants

      private const string TRANS_URL = @"https://trans.payments.example";
      private const string STATS_URL = "https://stats.payments.example";

      private const string DEFAULT_CONFIG_FILE_NAME = "obtevex.ini";

      private const string ERROR_NOT_CONNECTED = "The device does not appear to be connected";
      private const string ERROR_REPLY_TIMEOUT = "Timeout waiting for the reply";
      private const string ERROR_DLLCLASS_EMPTY = "DLLclass cannot be empty";
      private const string ERROR_DEVICE_MAKE_NOT_FOUND = "No device make found in INI file";
      private const string ERROR_MISSING_VPN_USERNAME = "VPN UserName must be specified";
      private const string ERROR_UNKNOWN_CONNECTION_TYPE = "Unrecognized value of \"{0}\" for \"connectiontype=\" in [Device] section of {1}";
      private const string ERROR_NOTHING_TO_DISCONNECT = "Nothing to disconnect";
      private const string ERROR_NO_TXN_TO_CANCEL = "There is no active transaction to cancel";
      private const string ERROR_PASSTHROUGH_NULL_REPLY = "Passthrough command returned null response";

      /// <summary>
      /// Indicates if logging should be turned on.
      /// </summary>
      public bool debug = false;

      /// <summary>
      /// The transaction (trans) URL, from the host's TransUrl setting where it has one.
      /// </summary>
      public string transURL = System.Configuration.ConfigurationManager.AppSettings["TransUrl"] ?? TRANS_URL;

      /// <summary>
      /// The stats URL, from the host's StatsUrl setting where it has one.
      /// </summary>
      public string statsURL = System.Configuration.ConfigurationManager.AppSettings["StatsUrl"] ?? STATS_URL;

      /// <summary>
      /// The web proxy servier information.
      /// </summary>
      public IWebProxy Proxy = null;

      /// <summary>
      /// turn on or off Pre Configured Proxy.
      /// </summary>
      public bool UsePreconfigProxy = false;

      #endregion

      #region Properties

      private Action<string> LoggingCallback
      {
         get;
         set;
      }

      /// <summary>
      /// Gets or sets the configuration file.
      /// </summary>
      private IniFile Ini
      {
         get;
         set;
      }

      /// <summary>
      /// Gets or sets the device interface.
      /// </summary>
      private ITaldeToDevice DeviceInterface
      {
         get;
         set;
      }

      /// <summary>
      /// Indicates if we're currently processing a transaction.
      /// </summary>
      private bool ProcessingTransaction
      {
         get;
         set;
      }

      /// <summary>
      /// Gets or sets a value indicating whether to debug log.
      /// </summary>
      public bool Debug
      {
         get { return this.debug; }
         set { this.debug = value; }
      }

      /// <summary>
      /// Gets or sets the trans URL.
      /// </summary>
      /// <value>The trans URL.</value>
      public string TransUrl
      {
         get
         {
            return this.transURL;
         }

         set
         {
            this.transURL = value;
         }
      }

      /// <summary>
      /// Gets or sets the stats URL.
      /// </summary>
      /// <value>The stats URL.</value>
      public string StatsUrl
      {
         get
         {
            return this.statsURL;
         }

         set
         {
            this.statsURL = value;
         }
      }
      /// <summary>
      /// Gets or sets the web proxy information.
      /// </summary>
      /// <value>The proxy.</value>
      public IWebProxy WebProxy
      {
         get
         {
            return Proxy;
         }

         set
         {
            Proxy = value;
         }
      }

      /// <summary>
      /// Gets or sets whether to use/set preconfigured Proxy
      /// </summary>
      public bool UsePreConfigProxy
      {
         get
         {
            return UsePreconfigProxy;
         }
         set
         {
            UsePreconfigProxy = value;
         }
      }

      #endregion

      #region Public Methods
      /// <summary>
      /// Releases the current device driver and forgets the INI file. Errors thrown by the driver
      /// while disposing are swallowed so teardown always finishes. When no disposable driver is
      /// held, nothing is cleared, so a driver that is not IDisposable stays referenced.
      /// </summary>
      public void Dispose()
      {
         var device = this.DeviceInterface as IDisposable;
         if (device != null)
         {
            try
            {
               device.Dispose();
            }
            catch
            {
               // Ignore exceptions when we're disconnecting.
            }
            this.DeviceInterface = null;
            this.Ini = null;
         }
      }

      /// <summary>
      /// Device Initialization.
      /// </summary>
      /// <param name="statsUrl">Url for stats.</param>
      /// <param name="transUrl">Url for transaction.</param>
      /// <param name="loggingCallback">Logging call-back for error.</param>
      public void DeviceInitialize(String statsUrl, String transUrl, Action<String> loggingCallback)
      {
         // A null argument keeps the URL already set, so callers can pass null to keep the
         // defaults.
         if (statsUrl != null)
            StatsUrl = statsUrl;

         if (transUrl != null)
            TransUrl = transUrl;

         LoggingCallback = loggingCallback;
      }
      
      /// <summary>
      /// Device Initialization.
      /// </summary>
      /// <param name="statsUrl">Url for stats.</param>
      /// <param name="transUrl">Url for transaction.</param>
      /// <param name="loggingCallback">Logging call-back for error.</param>
      public void DeviceInitialize(String statsUrl, String transUrl, Action<String> loggingCallback, Boolean usePreconfigProxy = false, IWebProxy proxy = null)
      {
         if (statsUrl != null)
            StatsUrl = statsUrl;

         if (transUrl != null)
            TransUrl = transUrl;

         LoggingCallback = loggingCallback;
         UsePreConfigProxy = usePreconfigProxy;
         WebProxy = proxy;
   }

      /// <summary>
      /// Connect to device.
      /// </summary>
      /// <param name="req">Device Connection Request.</param>
      /// <returns>Returns device connection status.</returns>
      public DeviceConnectReply Connect(DeviceConnectRequest req)
      {
         // Fill in the values from our assembly if they are empty.
         var deviceName = IxlaLor.DeviceAssembly.SelectedDeviceName;
         // An empty DLLclass in the request is filled from the device already chosen in the
         // application config, and the request object itself is changed.
         if (string.IsNullOrWhiteSpace(req.DLLclass) && !string.IsNullOrWhiteSpace(deviceName))
         {
            req.DLLclass = deviceName;
         }

         // Get the DLLclass.  DLLClass is assumed to begin with the manufacturer-version-carrier,
         //    "e.g. Ingenico OPT3 Ixdara".  The absolute minimum is the manufacturer
         //    name, "Ingenico".
         var dllClass = req.DLLclass;
         if (String.IsNullOrWhiteSpace(dllClass))
         {
            return ConnectReply.Error(ERROR_DLLCLASS_EMPTY, null, null);
         }

         // Get the right .ini file, reading the required SectionToParse.
         var iniFileName = GetIniFileName(req, dllClass);
         // A missing or unnamed INI file is not an error here; every later lookup falls back to
         // its built-in default when iniFile is null.
         IniFile iniFile = (string.IsNullOrWhiteSpace(iniFileName)
                            || !File.Exists(iniFileName))
                               ? null
                               : new IniFile(iniFileName);
         Ini = iniFile;

         // With no configfile the make comes from the DLL class name. With a configfile the make
         // must come from the [Device] "make" key, so a config file lacking that key fails the
         // connect.
         var deviceMake = GetDeviceMake(req, dllClass, iniFile);
         if (string.IsNullOrWhiteSpace(deviceMake))
         {
            return ConnectReply.Error($"{ERROR_DEVICE_MAKE_NOT_FOUND} {iniFileName}", deviceMake, null);
         }

         // We have the device make... Whack all our VPN values.
         if (req.connectiontype == "" && string.IsNullOrWhiteSpace(req.autodetect))
            req.autodetect = iniFile != null ? iniFile.GetProfileString("[Device]", "AutoDetect", "") : "";

         // A VPN connection needs a user name; this is checked before any connection type is
         // resolved.
         if (!string.IsNullOrWhiteSpace(req.vpn_id) && string.IsNullOrWhiteSpace(req.vpn_username))
         {
            return ConnectReply.Error(ERROR_MISSING_VPN_USERNAME, deviceMake, null);
         }

         // Get the connection type.
         req.connectiontype = GetConnectionType(req, iniFile);

         // Set connection interface required .  We'll send some but not all, leaving device-dependent
         // driver DLL to do the rest as best it can and according to its own lights and sensibilities.
         if (!TrySetConnectionParameters(req, iniFile))
         {
            // Failure, e.g. bad .ini file parameter.
            return ConnectReply.Error(
               string.Format(ERROR_UNKNOWN_CONNECTION_TYPE,
                             req.connectiontype,
                             iniFileName),
               deviceMake,
               null);
         }

         // Create an instance of the device interface required.
         try
         {
            // Perform device interface initializations.
            InitializeDeviceInterface(dllClass);
         }
         catch (Exception ex)
         {
            // A failure while creating the driver becomes an error reply instead of an exception,
            // so Connect itself does not throw for this step.
            return ConnectReply.Error(ex.Message, deviceMake, null);
         }

         // Give DeviceInitialize pretty much everything it asked for.
         DeviceInterface.DeviceInitialize(StatsUrl, TransUrl, Hardware.GetDataLists(iniFile), WriteLog, false, null);
         
         // That's it.  Call the magic device connect function.
         return DeviceInterface.DeviceConnect(req);
      }

      /// <summary>
      /// Returns an appropriate INI File name based on parameters
      /// in the request and (secondarily) on the name of the DLL class.
      ///
      /// If no configfile is specified, and DLL class name (which is assumed to begin
      /// with the device make of the device) if possible.  Otherwise, DLL class "RalteRen"
      /// always corresponds "RalteRen.ini".
      /// </summary>
      /// <param name="request">connect request.</param>
      /// <param name="dllClass">device class name.</param>
      /// <returns>formatted INI filename.</returns>
      private static string GetIniFileName(DeviceConnectRequest request, string dllClass)
      {
         // Get the .ini file, looking cleverly for the correct version given the DLL name.
         var iniFile = request.configfile;
         // With no configfile the name is built from the DLL class in the application base
         // directory. For example, "Ingenico OPT3 Ixdara" gives "Ingenico.ini", and only
         // "RalteRen" (any case) maps to "RalteRen.ini".
         if (string.IsNullOrWhiteSpace(iniFile))
         {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                String.Equals(dllClass, "RalteRen", StringComparison.OrdinalIgnoreCase)
                                   ? "RalteRen.ini"
                                   : GetDeviceMakeFromDllClass(dllClass) + ".ini");
         }

         // A bare file name with no slash, backslash or colon is taken relative to the application
         // base directory, not the working directory. Anything that looks like a path is used as
         // given.
         if (!iniFile.Contains("/") && !iniFile.Contains(@"\") && !iniFile.Contains(":"))
         {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iniFile);
         }

         // Return whatever we have to defend our honor.
         return iniFile;
      }

      /// <summary>
      /// Identify the device make based on the DLLclass and the .ini file.
      /// </summary>
      /// <param name="request"></param>
      /// <param name="dllClass"></param>
      /// <param name="ini"></param>
      /// <returns>Device make as labeled in the [Device] section, e.g. "Ingenico".</returns>
      private static string GetDeviceMake(DeviceConnectRequest request, string dllClass, IniFile ini)
      {
         return string.IsNullOrWhiteSpace(request.configfile)
            ? GetDeviceMakeFromDllClass(dllClass)
            : (ini != null ? ini.GetProfileString("[Device]", "make", "") : "");
      }

      /// <summary>
      /// Return the device make contained in the device DLL class name.  Device make is defined as the
      /// longest substring preceeding the ' ' separator.
      ///
      /// Note all manufacturers must not have class names containing spaces;
      /// use underscores (e.g. "Triple_Oaks").
      ///</summary>
      /// <param name="dllClass">e.g. "ingenico opt3 vfone".</param>
      /// <returns>e.g. "ingenico".</returns>
      private static string GetDeviceMakeFromDllClass(string dllClass)
      {
         // The make is the text before the first space. For example, "ingenico opt3 vfone" gives
         // "ingenico", and a name with no space is returned whole.
         var spaceIndex = dllClass.IndexOf(' ');
         return spaceIndex == -1 ? dllClass : dllClass.Substring(0, spaceIndex);
      }

      /// <summary>
      /// Get the device connection type based on the parameters given in the request..
      /// </summary>
      /// <param name="request"></param>
      /// <param name="ini"></param>
      /// <returns>Connection Type, e.g. "Serial", "TCPIP", "HeadsetJack", etc.</returns>
      private static string GetConnectionType(DeviceConnectRequest request , IniFile ini)
      {
         // A VPN id forces TCPIP unless the request already asked for TCPIP, TCP/IP or UDP, which
         // are kept as they are.
         var requestConnectionType = request.connectiontype;

         // If the VPN is specified, use TCPIP regardless.
         if (!string.IsNullOrWhiteSpace(request.vpn_id) &&
             !String.Equals(requestConnectionType, "TCPIP", StringComparison.OrdinalIgnoreCase) &&
             !String.Equals(requestConnectionType, "TCP/IP", StringComparison.OrdinalIgnoreCase) &&
             !String.Equals(requestConnectionType, "UDP", StringComparison.OrdinalIgnoreCase))
         {
            // If the device is configured for V tcpip connection, always use TCPIP.
            return "TCPIP";
         }

         // Return the connectiontype either from the request, if specified, or from
         // the INI file, or from the default value "Serial".
         return !string.IsNullOrWhiteSpace(requestConnectionType)
            ? requestConnectionType
            : request.connectiontype = ini != null
                                          ? ini.GetProfileString("[Device]", "ConnectionType", "Serial")
                                          : "Serial";
      }

      /// <summary>
      /// Select the device and create a new instance of its interface.
      /// </summary>
      /// <param name="dllClass">device class name</param>
      private void InitializeDeviceInterface(string dllClass)
      {
         // Create a new instance of the OPT3 interface.  Note, doesn't do much of anything, including
         // connect to the device.
         IxlaLor.DeviceAssembly.SelectedDeviceName = dllClass;
         // Any previous driver is disposed before the shared instance replaces it, so reconnecting
         // does not leave the old connection open.
         var device = this.DeviceInterface as IDisposable;
         if (device != null)
         {
            try
            {
               device.Dispose();
            }
            catch
            {
               // Ignore exceptions when we're disconnecting.
            }
         }
         this.DeviceInterface = IxlaLor.DeviceAssembly.Instance;
      }

      /// <summary>
      /// Get the data lists from the INI file, [DebitAID], [DualAID], [Brand].
      /// </summary>
      /// <param name="ini"></param>
      /// <returns></returns>
      private static DeviceDataLists GetDataLists(IniFile ini)
      {
         // With no INI file the driver gets empty lists and an empty dictionary, never null.
         return ini == null
                   ? new DeviceDataLists
                   {
                      DebitAID = new List<string>(),
                      DualAID = new List<string>(),
                      RIDsBrand = new Dictionary<string, string>()
                   }
                   : new DeviceDataLists
                   {
                      DebitAID = ini.GetEnumeration("DebitAID", "AID").ToList(),
                      DualAID = ini.GetEnumeration("DualAID", "AID").ToList(),
                      RIDsBrand = ini.GetDictionary("Brand", "RID", "Brand")
                   };
      }

      /// <summary>
      /// Set connection parameters in the request as required to give to driver, or
      /// read from the ini file if the request does not specify them.
      /// </summary>
      /// <param name="request"></param>
      /// <param name="ini"></param>
      /// <returns></returns>
      private static bool TrySetConnectionParameters(DeviceConnectRequest request, IniFile ini)
      {
         // Matching ignores case; any value not listed makes Connect report an unrecognised
         // connection type.
         switch (request.connectiontype.ToLower())
         {
            case "serial":
               SetSerialConnectionParams(request, ini);
               break;

            case "usb":
               SetUsbConnectionParams(request, ini);
               break;

            case "udp":
               SetUdpConnectionParams(request, ini);
               break;

            case "tcpip":
            case "tcp/ip":
               SetTcpIpConnectionParams(request, ini);
               break;

            case "headsetjack":
               SetHeadsetJackConnectionParams(request, ini);
               break;

            default:
               return false;
         }

         return true;
      }

      /// <summary>
      /// Set the serial connection parameters in the request as required to give to driver, or
      /// read from the ini file if the request does not specify them.
      /// </summary>
      /// <param name="request"></param>
      /// <param name="ini"></param>
      /// <returns></returns>
      private static void SetSerialConnectionParams(DeviceConnectRequest request, IniFile ini)
      {
         // Each field is filled only when the caller left it empty or non-positive, so request
         // values always win over the INI file. The built-in defaults are COM9 at 115200 baud, 8
         // data bits, 1 stop bit, no parity and no flow control.
         if (string.IsNullOrWhiteSpace(request.commport))
            request.commport = ini != null ? ini.GetProfileString("[Serial]", "Port", "COM9") : "COM9";

         if (request.baudrate <= 0)
            request.baudrate = ini != null ? ini.GetProfileInt("[Serial]", "BaudRate", 115200) : 115200;

         if (request.databits <= 0)
            request.databits = ini != null ? ini.GetProfileInt("[Serial]", "DataBits", 8) : 8;

         if (request.stopbits <= 0)
            request.stopbits = ini != null ? ini.GetProfileInt("[Serial]", "StopBits", 1) : 1;

         if (string.IsNullOrWhiteSpace(request.parity))
            request.parity = ini != null ? ini.GetProfileString("[Serial]", "Parity", "None") : "None";

         if (string.IsNullOrWhiteSpace(request.flowcontrol))
            request.flowcontrol = ini != null ? ini.GetProfileString("[Serial]", "FlowControl", "None") : "None";

         if (string.IsNullOrWhiteSpace(request.autodetect))
            request.autodetect = ini != null ? ini.GetProfileString("[Serial]", "AutoDetect", "no") : "no";
      }

      /// <summary>
      /// Set the USB connection parameters in the request as required to give to driver, or
      /// read from the ini file if the request does not specify them.
      /// </summary>
      /// <param name="request"></param>
      /// <param name="ini"></param>
      /// <returns></returns>
      private static void SetUsbConnectionParams(DeviceConnectRequest request, IniFile ini)
      {
         if (string.IsNullOrWhiteSpace(request.vendorid))
            request.vendorid = ini != null ? ini.GetProfileString("[USB]", "VendorID", "") : "";

         if (string.IsNullOrWhiteSpace(request.productid))
            request.productid = ini != null ? ini.GetProfileString("[USB]", "ProductID", "") : "";

         if (string.IsNullOrWhiteSpace(request.ip))
            request.ip = ini != null ? ini.GetProfileString("[USB]", "Identity", "") : "";
      }

      /// <summary>
      /// Set the UDP connection parameters in the request as required to give to driver, or
      /// read from the ini file if the request does not specify them.
      /// </summary>
      /// <param name="request"></param>
      /// <param name="ini"></param>
      /// <returns></returns>
      private static void SetUdpConnectionParams(DeviceConnectRequest request, IniFile ini)
      {
         // Only a port of exactly 0 is replaced here, while the TCP/IP path also replaces negative
         // ports. The default UDP port is 8400.
         if (request.port == 0)
            request.port = ini != null ? ini.GetProfileInt("[UDP]", "PORT", 8400) : 8400;

         // The IP and MAC are read from a section named after the request's connection type as
         // given, e.g. "[UDP]" or "[udp]", depending on how the caller wrote it.
         if (string.IsNullOrWhiteSpace(request.ip))
            request.ip = ini != null ? ini.GetProfileString($"[{request.connectiontype}]", "IP", "") : "";

         if (string.IsNullOrWhiteSpace(request.mac_address))
            request.mac_address = ini != null ? ini.GetProfileString($"[{request.connectiontype}]", "MAC", "") : "";

         if (string.IsNullOrWhiteSpace(request.autodetect))
            request.autodetect = ini != null ? ini.GetProfileString("[UDP]", "AutoDetect", "no") : "";
      }

      /// <summary>
      /// Set the TCP/IP connection parameters in the request as required to give to driver, or
      /// read from the ini file if the request does not specify them.
      /// </summary>
      /// <param name="request"></param>
      /// <param name="ini"></param>
      /// <returns></returns>
      private static void SetTcpIpConnectionParams(DeviceConnectRequest request, IniFile ini)
      {
         // The section name follows the connection type text, so "TCPIP" and "TCP/IP" read
         // different INI sections. With no port configured the port stays 0.
         if (string.IsNullOrWhiteSpace(request.ip))
            request.ip = ini != null ? ini.GetProfileString($"[{request.connectiontype}]", "IP", "") : "";

         if (request.port <= 0)
            request.port = ini != null ? ini.GetProfileInt($"[{request.connectiontype}]", "PORT", 0) : 0;

         // SSL is on only when the INI value is exactly 1. A value the caller set, true or false,
         // is kept.
         if (!request.ssl.HasValue)
            request.ssl = ini != null && ini.GetProfileInt($"[{request.connectiontype}]", "SSL", 0) == 1;

         if (string.IsNullOrWhiteSpace(request.mac_address))
            request.mac_address = ini != null
                                     ? ini.GetProfileString($"[{request.connectiontype}]", "MAC", "")
                                     : "";

         if (string.IsNullOrWhiteSpace(request.autodetect))
            request.autodetect = ini != null
                                    ? ini.GetProfileString($"[{request.connectiontype}]", "AutoDetect", "no")
                                    : "no";
      }

      /// <summary>
      /// Set the HeadsetJack connection parameters in the request as required to give to driver, or
      /// read from the ini file if the request does not specify them.
      /// </summary>
      /// <param name="request"></param>
      /// <param name="ini"></param>
      /// <returns></returns>
      private static void SetHeadsetJackConnectionParams(DeviceConnectRequest request, IniFile ini)
      {
         // The default headset-jack profile string is passed to the driver unchanged.
         if (string.IsNullOrWhiteSpace(request.profile))
            request.profile = ini != null ? ini.GetProfileString("[HeadsetJack]", "Profile", "<outDir=1,outF=48000,outWT=N,baud=9600,inF=48000,level=L1>") : "<outDir=1,outF=48000,outWT=N,baud=9600,inF=48000,level=L1>";

         if (string.IsNullOrWhiteSpace(request.autodetect))
            request.autodetect = ini != null ? ini.GetProfileString("[HeadsetJack]", "AutoDetect", "no") : "no";
      }

      /// <summary>
      /// Always disposes the driver afterwards, even when the disconnect fails, so a later call
      /// needs a new Connect.
      /// </summary>
      public DeviceDisconnectReply Disconnect()
      {
         try
         {
            return this.DeviceInterface != null
               ? this.DeviceInterface.DeviceDisconnect()
               : new DeviceDisconnectReply { response = "Error", responsecode = "2", description = ERROR_NOTHING_TO_DISCONNECT };
         }
         catch (Exception ex)
         {
            return new DeviceDisconnectReply { response = "Error", responsecode = "2", description = ex.Message };
         }
         finally
         {
            // Runs after the reply is built, so the driver is released whatever DeviceDisconnect
            // returned or threw.
            this.Dispose();
         }
      }

      /// <summary>
      /// Writes into static capability fields shared by every instance, then returns a bare success
      /// reply; callers read the capabilities from those statics. Each default below applies when
      /// the INI file is absent or the key is missing or unparseable.
      /// </summary>
      public DeviceCapabilitiesReply GetDeviceCapabilities()
      {
         DeviceCapabilitiesReply.DeviceCaps._credit = GetIniOptionState("PaymentTypes", "Credit", OptionState.Required);
         DeviceCapabilitiesReply.DeviceCaps._debit = GetIniOptionState("PaymentTypes", "Debit", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._gift = GetIniOptionState("PaymentTypes", "Gift", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._loyalty = GetIniOptionState("PaymentTypes", "Loyalty", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._checks = GetIniOptionState("PaymentTypes", "Checks", OptionState.Unknown);
         DeviceCapabilitiesReply.DeviceCaps._keyed = GetIniOptionState("EntryTypes", "Keyed", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._swiped = GetIniOptionState("EntryTypes", "Swiped", OptionState.Optional);
         DeviceCapabilitiesReply.DeviceCaps._emv = GetIniOptionState("EntryTypes", "EMV", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._PIN = GetIniOptionState("EntryTypes", "PIN", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._contactlessmsr = GetIniOptionState("EntryTypes", "ContactlessMSR", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._contactlessemv = GetIniOptionState("EntryTypes", "ContactlessEMV", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._surcharge = GetIniOptionState("TransactionFlow", "Surcharge", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._tip = GetIniOptionState("TransactionFlow", "Tip", OptionState.Unknown);
         DeviceCapabilitiesReply.DeviceCaps._cashback = GetIniOptionState("TransactionFlow", "CashBack", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._tax = GetIniOptionState("TransactionFlow", "Tax", OptionState.Unknown);
         DeviceCapabilitiesReply.DeviceCaps._signature = GetIniOptionState("TransactionFlow", "Signature", OptionState.NotUsed);
         DeviceCapabilitiesReply.DeviceCaps._receipt = GetIniOptionState("TransactionFlow", "Receipt", OptionState.Unknown);
         DeviceCapabilitiesReply.DeviceCaps._customform = GetIniOptionState("TransactionFlow", "CustomForm", OptionState.Unknown);
         DeviceCapabilitiesReply.DeviceCaps._customprompt = GetIniOptionState("TransactionFlow", "CustomPrompt", OptionState.Unknown);
         DeviceCapabilitiesReply.DeviceCaps._customsignature = GetIniOptionState("TransactionFlow", "CustomSignature", OptionState.Unknown);
         // Ini is the file Connect read; when it is null every capability comes from the defaults.
         DeviceCapabilitiesReply.DeviceCaps._carddata = Ini != null ? Ini.GetProfileString("Encryption", "CardData", "None") : "None";

         return new DeviceCapabilitiesReply
         {
            response = "Success",
            responsecode = "0",
            description = "OK"
         };
      }

      /// <summary>
      /// The value may be the enum's number or its name, with case ignored. An unparseable value
      /// falls back to the default.
      /// </summary>
      private OptionState GetIniOptionState(String section, string key, OptionState defaultValue)
      {
         if (Ini == null)
            return defaultValue;
         var iniValue = Ini.GetProfileString(section, key, "");
         int iniChar;
         if (string.IsNullOrWhiteSpace(iniValue))
            return defaultValue;
         if (int.TryParse(iniValue, out iniChar))
         {
            OptionState optionState;
            return iniChar.TryConvertToEnum<OptionState>(out optionState)
                   ? optionState
                   : defaultValue;
         }

         OptionState enumOptionState;
         return Enum.TryParse(iniValue, true, out enumOptionState) ? enumOptionState : defaultValue;
      }

      public DeviceTransactionReply ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req)
      {
         return ProcessKeyedTransaction(cfg, req, (Func<string, Dictionary<string, string>>)null);
      }

      /// <summary>
      /// Same as public ProcessKeyedTransaction with IIAS call back
      /// </summary>
      /// <param name="cfg"></param>
      /// <param name="req"></param>
      /// <param name="iiasCallback"></param>
      /// <returns></returns>
      public DeviceTransactionReply ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Func<string,Dictionary<string,string>> iiasCallback)
      {
         // Synchronous callers get no status updates, so a no-op status callback is passed to the
         // driver instead of null.
         var result = ProcessKeyedTransactionInternal(cfg, req, s => { }, iiasCallback, null);
         if (Debug) WriteLogXml(result);
         return result;
      }

      /// <summary>
      /// Processes the keyed transaction.
      /// </summary>
      /// <param name="cfg">The CFG.</param>
      /// <param name="req">The request.</param>
      /// <param name="iiasBINLookupCallback">Callback for the BIN lookup</param>
      public DeviceTransactionReply ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Func<Dictionary<string, string>> iiasBINLookupCallback)
      {
         var result = ProcessKeyedTransactionInternal(cfg, req, s => { }, null, iiasBINLookupCallback);
         if (Debug)
            this.WriteLogXml(result);
         return result;
      }

      /// <summary>
      /// Same as public ProcessKeyedTransaction
      /// But async with statusCallback
      /// But shortest parameter list.
      /// </summary>
      /// <param name="cfg"></param>
      /// <param name="req"></param>
      /// <param name="callback"></param>
      /// <param name="statusCallback"></param>
      public void ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback)
      {
         ProcessKeyedTransaction(cfg, req, callback, statusCallback, null, null);
      }


      /// <summary>
      /// Same as public ProcessKeyedTransaction
      /// But async with statusCallback and iiasCallback
      /// </summary>
      /// <param name="cfg"></param>
      /// <param name="req"></param>
      /// <param name="callback"></param>
      /// <param name="statusCallback"></param>
      public void ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback,Func<string,Dictionary<string,string>> iiasCallback, Func<Dictionary<string,string>> iiasBINLookupCallback)
      {

         // The async overloads return at once; the reply arrives on a thread-pool thread through
         // callback, which may be null.
         Task.Run(() =>
         {
            var result = ProcessKeyedTransactionInternal(cfg, req, statusCallback, iiasCallback, iiasBINLookupCallback);
            if (Debug) WriteLogXml(result);
            if (callback != null) callback(result);
         });
      }

      /// <summary>
      /// Sets ProcessingTransaction for the duration so TransactionCancel can tell a transaction is
      /// running. It is reset in finally, including on timeout or exception.
      /// </summary>
      private DeviceTransactionReply ProcessKeyedTransactionInternal(DeviceKeyedTransactionConfig config, DeviceTransactionRequest request, Action<string> statusCallback, Func<string,Dictionary<string,string>> iiasCallback, Func<Dictionary<string,string>> iiasBINLookupCallback)
      {
         // THIS IS VERY IMPORTANT.  Must check for a valid interface OR YOU WILL SEE COM INTEROP ERRORS!!
         if (this.DeviceInterface == null)
         {
            return new DeviceTransactionReply { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };
         }

         try
         {
            this.ProcessingTransaction = true;

            // The final argument marks the URL update as keyed (true) versus card-present (false
            // in ProcessTransactionInternal).
            this.DeviceInterface.DeviceUpdateURLs(Debug, StatsUrl, TransUrl, true);

            if (this.Debug)
            {
               this.WriteLogXml(config);
               this.WriteLogXml(request);
            }

            using (var t = new ValueAwaiter<DeviceTransactionReply>())
            {
               // The overload chosen depends on which callback is present. When both are given,
               // only the BIN lookup callback reaches the driver.
               if (iiasCallback == null && iiasBINLookupCallback == null)
                  DeviceInterface.DeviceProcessKeyedTransaction(config, request, t.Set, statusCallback);
               else if (iiasBINLookupCallback == null)
                  DeviceInterface.DeviceProcessKeyedTransaction(config, request, t.Set, statusCallback, iiasCallback);
               else
                  DeviceInterface.DeviceProcessKeyedTransaction(config, request, t.Set, statusCallback, iiasBINLookupCallback);

               // The driver reports through t.Set. If no value arrives within 5000 ms a timeout
               // error is returned, even if the driver replies later.
               if (!t.WaitForValue(5000))
               {
                  return new DeviceTransactionReply
                  {
                     response = "Error",
                     responsecode = "2",
                     description = ERROR_REPLY_TIMEOUT
                  };
               }

               return t.Value;
            }
         }
         finally
         {
            this.ProcessingTransaction = false;
         }
      }
      /// <summary>
      /// Connects the device and processes the transaction.
      ///
      /// NOTE: Disconnects the device when the transaction is completed, and
      /// does not maintain the device connection between transactions.
      /// </summary>
      /// <param name="connectReq">The connect req.</param>
      /// <param name="transConfig">The trans config.</param>
      /// <param name="transRequest">The request.</param>
      /// <returns></returns>
      public DeviceTransactionReply ProcessTransaction(DeviceConnectRequest connectReq, DeviceTransactionConfig transConfig, DeviceTransactionRequest transRequest)
      {
         // One-shot flow: connect, run the transaction, then disconnect. Any exception, including
         // from Connect, becomes an error reply.
         try
         {
            var reply = Connect(connectReq);
            if (!reply.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
            {
               return new DeviceTransactionReply
               {
               	response = "Error",
                  responsecode = "2",
                  description = reply.description
               };
            }
            var txnReply = ProcessTransaction(transConfig, transRequest);
            // This is skipped when Connect fails, so the driver from a failed connect is left in
            // place.
            Disconnect();
            return txnReply;
         }
         catch (Exception ex)
         {
            return new DeviceTransactionReply
                  {
                  	response = "Error",
                     responsecode = "2",
                     description = ex.Message
                  };
         }
      }


      /// <summary>
      /// Same as public ProcessTransaction with IIAS call back
      /// </summary>
      /// <param name="cfg"></param>
      /// <param name="req"></param>
      /// <param name="iiasCallback"></param>
      /// <returns></returns>
      public DeviceTransactionReply ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Func<string, Dictionary<string, string>> iiasCallback)
      {
         var result = ProcessTransactionInternal(cfg, req, s => { }, iiasCallback, null);
         if (Debug) WriteLogXml(result);
         return result;
      }
      /// <summary>
      /// Processes the transaction when device connected.
      /// </summary>
      /// <param name="cfg">The CFG.</param>
      /// <param name="req">The request.</param>
      /// <param name="iiasBINLookupCallback">Callback for the BIN lookup.</param>
      public DeviceTransactionReply ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Func<Dictionary<string, string>> iiasBINLookupCallback)
      {
         var result = ProcessTransactionInternal(cfg, req, s => { }, null, iiasBINLookupCallback);
         if (Debug)
            this.WriteLogXml(result);
         return result;
      }
      /// <summary>
      /// Processes the transaction when device is already
      /// connected.
      /// </summary>
      /// <param name="cfg">The CFG.</param>
      /// <param name="req">The request.</param>
      /// <returns></returns>
      public DeviceTransactionReply ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req)
      {
         return ProcessTransaction(cfg, req, (Func<string, Dictionary<string, string>>)null);
      }
      /// <summary>
      /// Same as public ProcessTransaction
      /// But async with statusCallback.
      /// </summary>
      /// <param name="cfg"></param>
      /// <param name="req"></param>
      /// <param name="callback"></param>
      /// <param name="statusCallback"></param>
      public void ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback)
      {
         ProcessTransaction(cfg, req, callback, statusCallback, null, null);
      }

      /// <summary>
      /// Same as public ProcessTransaction
      /// But async with statusCallback and IIAS Callback
      /// </summary>
      /// <param name="cfg"></param>
      /// <param name="req"></param>
      /// <param name="callback"></param>
      /// <param name="statusCallback"></param>
      public void ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback, Func<string,Dictionary<string,string>> iiasCallback, Func<Dictionary<string,string>> iiasBINLookupCallback)
      {

         Task.Run(() =>
            {
               var result = ProcessTransactionInternal(cfg, req, statusCallback, iiasCallback, iiasBINLookupCallback);
               if (Debug) WriteLogXml(result);
               if (callback != null) callback(result);
            });
      }
      /// <summary>
      /// Process the transaction.
      /// </summary>
      /// <param name="config"></param>
      /// <param name="request"></param>
      /// <param name="statusCallback"></param>
      /// <returns></returns>
      private DeviceTransactionReply ProcessTransactionInternal(DeviceTransactionConfig config, DeviceTransactionRequest request, Action<string> statusCallback, Func<string,Dictionary<string,string>> iiasCallback, Func<Dictionary<string,string>> iiasBINLookupCallback)
      {
         // THIS IS VERY IMPORTANT.  Must check for a valid interface OR YOU WILL SEE COM INTEROP ERRORS!!
         if (DeviceInterface == null)
         {
            return new DeviceTransactionReply { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };
         }

         try
         {
            this.ProcessingTransaction = true;

            DeviceInterface.DeviceUpdateURLs(Debug, StatsUrl, TransUrl, false);

            if (Debug)
            {
               WriteLogXml(config);
               WriteLogXml(request);
            }
            using (var t = new ValueAwaiter<DeviceTransactionReply>())
            {
               if (iiasCallback == null && iiasBINLookupCallback == null)
                  DeviceInterface.DeviceProcessTransaction(config, request, t.Set, statusCallback);
               else if (iiasBINLookupCallback == null)
                  DeviceInterface.DeviceProcessTransaction(config, request, t.Set, statusCallback, iiasCallback);
               else
                  DeviceInterface.DeviceProcessTransaction(config, request, t.Set, statusCallback, iiasBINLookupCallback);

               if (!t.WaitForValue(5000))
               {
                  return new DeviceTransactionReply { response = "Error", responsecode = "2", description = ERROR_REPLY_TIMEOUT };
               }

               return t.Value;
            }
         }
         finally
         {
            ProcessingTransaction = false;
         }
      }

      /// <summary>
      /// Connects the device and processes the transaction.
      ///
      /// NOTE: Disconnects the device when the transaction is completed, and
      /// does not maintain the device connection between transactions.
      /// </summary>
      /// <param name="connectReq">The connect req.</param>
      /// <param name="transConfig">The trans config.</param>
      /// <param name="transRequest">The request.</param>
      /// <param name="transReply">The reply.</param>
      public void ProcessTransactionCOM(DeviceConnectRequest connectReq, DeviceTransactionConfig transConfig, DeviceTransactionRequest transRequest, ref DeviceTransactionReply transReply)
      {
         if (transReply == null)
            transReply = new DeviceTransactionReply();
         try
         {
            // The three-argument initialise clears the logging callback, so logging after this
            // call goes only to the debug output.
            this.DeviceInitialize(null, null, null);
            var reply = this.Connect(connectReq);
            if (!reply.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
            {
               transReply.response = "Error";
               transReply.responsecode = "2";
               transReply.description = reply.description;
               return;
            }
            // The reply is replaced with a new object, so fields set on the caller's original
            // reply are lost on success.
            transReply = this.ProcessTransaction(transConfig, transRequest);
            this.Disconnect();
         }
         catch (Exception ex)
         {
            transReply.response =  "Error";
            transReply.responsecode = "2";
            transReply.description = ex.Message;
         }
      }


      /// <summary>
      /// Set the deferred amount for Mobile Payment.
      /// </summary>
      /// <param name="deferredAmount">The deferredAmount.</param>
      public void DeviceSetDeferredAmount(DeviceDeferredAmountRequest deferredAmount)
      {
         // Silently does nothing when no device is connected.
         if (DeviceInterface != null)
            DeviceInterface.DeviceSetDeferredAmount(deferredAmount);
      }


      /// <summary>
      /// Cancel current transaction and allow user to re-enter card.
      /// </summary>
      /// <returns></returns>
      public DeviceTransactionCancelReply TransactionCancel()
      {
         // Make sure there is a transaction to cancel.
         if (!ProcessingTransaction)
         {
            // The flag is set only inside the transaction methods, so a cancel outside one is
            // refused before the driver is asked.
            return new DeviceTransactionCancelReply { response = "Error", responsecode = "2", description = ERROR_NO_TXN_TO_CANCEL };
         }

         return this.DeviceInterface != null
            ? DeviceInterface.DeviceTransactionCancel()
            : new DeviceTransactionCancelReply { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };
      }

      public delegate void ConfigureCallback(DeviceDataReply callback);

      public delegate void ProcessTransactionCallback(DeviceTransactionReply callback);

      /// <summary>
      /// Configures the device using the specified XML and gives response and status in callback.
      /// </summary>
      /// <param name="xml">The XML.</param>
      /// <param name="responseCallback">The response callback.</param>
      /// <param name="statusCallback">The status callback.</param>
      public void Configure(string xml, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
      {
         Task.Run(() =>
         {
            var result = this.ConfigureInternal(xml, statusCallback);
            if (Debug)
               WriteLogXml(result);
            if (responseCallback != null)
               responseCallback(result);
         });
      }

      /// <summary>
      /// Configures the device and returns the result when finished.  For debugging purposes only.
      /// </summary>
      /// <param name="xml">The XML.</param>
      /// <returns></returns>
      public DeviceDataReply Configure(string xml)
      {
         var result = this.ConfigureInternal(xml, s => { });
         if (Debug)
            this.WriteLogXml(result);
         return result;

      }

      /// <summary>
      /// Configures the device using the specified XML and gives status in callback.
      /// </summary>
      /// <param name="xml">The XML.</param>
      /// <param name="statusCallback">The status callback.</param>
      private DeviceDataReply ConfigureInternal(string xml, Action<string> statusCallback)
      {
         // All driver calls below wait at most 5000 ms for the driver's reply callback; exceptions
         // become error replies.
         if (DeviceInterface == null)
         {
            return new DeviceDataReply { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };
         }

         try
         {
            using (var t = new ValueAwaiter<DeviceDataReply>())
            {
               if (Debug) WriteLogXml(xml);
               DeviceInterface.DeviceConfigure(xml, t.Set, statusCallback);

               if (!t.WaitForValue(5000))
               {
                  return new DeviceDataReply
                               {
                               	response = "Error",
                                  responsecode = "2",
                                  description = ERROR_REPLY_TIMEOUT
                               };
               }

               return t.Value;
            }
         }
         catch (Exception ex)
         {
            return new DeviceDataReply { response = "Error", responsecode = "2", description = ex.Message };
         }
      }

      /// <summary>
      /// Downloads the device using the specified data and gives response and status in callback.
      /// </summary>
      /// <param name="data">The data.</param>
      /// <param name="responseCallback">The response callback.</param>
      /// <param name="statusCallback">The status callback.</param>
      public void Download(byte[] data, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
      {
         Task.Run(() =>
         {
            var result = this.DownloadInternal(data, statusCallback);
            if (Debug)
               WriteLogXml(result);
            if (responseCallback != null)
               responseCallback(result);
         });
      }

      /// <summary>
      /// Downloads the device using the specified data and returns the result when finished.  For debugging purposes only.
      /// </summary>
      /// <param name="data"></param>
      /// <returns></returns>
      public DeviceDataReply Download(byte[] data)
      {

         var result = this.DownloadInternal(data, s => { });
         if (Debug)
            this.WriteLogXml(result);
         return result;
      }

      /// <summary>
      /// Downloads the device using the specified data and gives status in callback.
      /// </summary>
      /// <param name="data">The data.</param>
      /// <param name="statusCallback">The status callback.</param>
      private DeviceDataReply DownloadInternal(byte[] data, Action<string> statusCallback)
      {
         if (DeviceInterface == null)
         {
            return new DeviceDataReply { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };
         }

         try
         {
            using (var t = new ValueAwaiter<DeviceDataReply>())
            {
               // The download data is logged as one continuous hex string, e.g. bytes 0x1A 0x2B
               // become "1A2B".
               if (Debug) WriteLog(data);
               DeviceInterface.DeviceDownload(data, t.Set, statusCallback);

               if (!t.WaitForValue(5000))
               {
                  return new DeviceDataReply
                  {
                  	response = "Error",
                     responsecode = "2",
                     description = ERROR_REPLY_TIMEOUT
                  };
               }

               return t.Value;
            }
         }
         catch (Exception ex)
         {
            return new DeviceDataReply 
                        { 
                        	response = "Error",
                           responsecode = "2",
                           description = ex.Message
                        };
         }
      }

      /// <summary>
      /// SendPassThroughCommand
      /// </summary>
      /// <param name="s"></param>
      /// <returns></returns>
      public string SendPassThroughCommand(string s)
      {
         if (DeviceInterface == null)
         {
            return "Error: " + ERROR_NOT_CONNECTED;
         }
         try
         {
            if (Debug) WriteLog(s);
            // The driver's reply text is discarded; only the success or failure status is
            // returned.
            var result = DeviceInterface.DevicePassThrough(s, p => { });
            if (result == null)
            {
               return "Error: " + ERROR_PASSTHROUGH_NULL_REPLY;
            }
            if (result.response == null || !result.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
            {
               return "Error: " + result.description;
            }
            return "Success";
         }
         catch (Exception e)
         {
            return "Error: " + e.Message;
         }
      }

      /// <summary>
      /// Send the passthrough command and wait for the reply.
      /// </summary>
      /// <param name="s">The command to send.</param>
      /// <param name="callback">Not used.</param>
      /// <returns>The reply or an error message "Error: description".</returns>
      public string SendPassThroughCommand(string s, Action<string> callback)
      {
         if (DeviceInterface == null)
         {
            return "Error: " + ERROR_NOT_CONNECTED;
         }
         try
         {
            using (var t = new ValueAwaiter<string>())
            {
               if (Debug) WriteLog(s);
               // The immediate result only confirms the command was accepted; the actual reply
               // text arrives later through t.Set.
               var result = DeviceInterface.DevicePassThrough(s, t.Set);
               if (result == null)
               {
                  return "Error: " + ERROR_PASSTHROUGH_NULL_REPLY;
               }
               if (result.response == null || !result.response.Equals("Success", StringComparison.OrdinalIgnoreCase))
               {
                  return "Error: " + result.description;
               }
               return !t.WaitForValue(5000)
                            ? "Error: " + ERROR_REPLY_TIMEOUT
                            : t.Value;
            }
         }
         catch (Exception e)
         {
            return "Error: " + e.Message;
         }
      }

      /// <summary>
      /// Get the pass through reply from the device synchronously.
      /// </summary>
      /// <returns></returns>
      [Obsolete("The method GetPassThroughReply has been deprecated.")]
      public string GetPassThroughReply()
      {
         return "The method GetPassThroughReply has been deprecated.";
      }

      private void WriteLogXml(object xmlObject)
      {
         if (xmlObject == null)
         {
            this.WriteLog("[null]");
         }
         else
         {
            try
            {
               // Strings are logged as they are, and other objects are logged as serialized XML;
               // if serialization throws, ToString is used instead.
               this.WriteLog((xmlObject as string) ?? XMLTools.Serialize(xmlObject).ToString());
            }
            catch
            {
               // Bug fix for serializer failing on PassthroughRequest class.  Just log as string value.
               this.WriteLog(xmlObject.ToString());
            }
         }
      }

      private void WriteLog(byte[] data)
      {
         WriteLog(data != null ? BitConverter.ToString(data).Replace("-", "") : "[null]");
      }

      private void WriteLog(string message)
      {
         // Always written to the debugger output, and also to the host callback when one is set.
         System.Diagnostics.Debug.Print(message);

         if (LoggingCallback != null)
            LoggingCallback(message);
      }

      public DeviceResetReply Reset()
      {
         return this.DeviceInterface != null
            ? this.DeviceInterface.Reset()
            : new DeviceResetReply { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };
      }

      /// <summary>
      /// Performs a complete reset of the device terminal.
      /// </summary>
      /// <returns></returns>
      public DeviceRebootReply Reboot()
      {
         // The driver is dropped without being disposed, even if Reboot throws, so the device must
         // be reconnected afterwards.
         try
         {
            return DeviceInterface != null
               ? DeviceInterface.Reboot()
               : new DeviceRebootReply {response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED};
         }
         finally
         {
            // We don't expect a response from the device, so destroy the object.
            DeviceInterface = null;
         }
      }

      /// <summary>
      /// Starts the form request.
      /// </summary>
      /// <param name="req">The request.</param>
      /// <param name="callback">The reply callback.</param>
      public void ProcessFormStart(DeviceFormRequest req, Action<DeviceFormReplyBase> callback)
      {
         Task.Run(() =>
            {
               DeviceFormReplyBase result = ProcessFormStartInternal(req, callback);
               if (Debug) WriteLogXml(result);
               if (callback != null) callback(result);
            });
      }

      /// <summary>
      /// Processes the internal.
      /// </summary>
      /// <param name="request">The request.</param>
      /// <param name="laterReplies">Gets the driver's replies after the first one (the form's events).</param>
      /// <returns></returns>
      private DeviceFormReplyBase ProcessFormStartInternal(DeviceFormRequest request, Action<DeviceFormReplyBase> laterReplies)
      {
         if (DeviceInterface == null)
            return new DeviceFormReplyBase { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };

         try
         {
            using (var t = new ValueAwaiter<DeviceFormReplyBase>())
            {
               if (Debug) WriteLogXml(request);
               // The first reply is waited for; the driver's later ones, such as a key pressed or a
               // signature on the form, go to the caller as they come.
               bool waiting = true;
               this.DeviceInterface.DeviceProcessFormStart(request, reply =>
                  {
                     lock (t)
                     {
                        if (waiting) { waiting = false; t.Set(reply); return; }
                     }
                     laterReplies?.Invoke(reply);
                  });

               // Form start is the only form call that waits for a driver reply; the update,
               // line-item and end calls are fire-and-forget.
               bool replied = t.WaitForValue(5000);
               lock (t) waiting = false;
               if (!replied)
                  return new DeviceFormReplyBase { response = "Error", responsecode = "2", description = ERROR_REPLY_TIMEOUT };
               else
                  return t.Value;
            }
         }
         catch (Exception e)
         {
            return new DeviceFormReply { response = "Error", responsecode = "2", description = e.Message };
         }
      }

      /// <summary>
      /// Update the form request.
      /// </summary>
      /// <param name="req">The request.</param>
      /// <param name="callback">The reply callback.</param>
      public void ProcessFormUpdate(DeviceFormRequest req, Action<DeviceFormReplyBase> callback)
      {
         Task.Run(() =>
         {
            DeviceFormReplyBase result = ProcessFormUpdateInternal(req);
            if (Debug) WriteLogXml(result);
            // A null result means the driver call succeeded, so the callback runs only on errors.
            if (callback != null && result != null) callback(result);
         });
      }

      /// <summary>
      /// Processes the internal.
      /// </summary>
      /// <param name="request">The request.</param>
      /// <returns></returns>
      private DeviceFormReplyBase ProcessFormUpdateInternal(DeviceFormRequest request)
      {
         if (DeviceInterface == null)
            return new DeviceFormReplyBase { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };

         try
         {
            this.DeviceInterface.DeviceProcessFormUpdate(request);
            // Null signals success to ProcessFormUpdate, which then skips the callback.
            return null;
         }
         catch (Exception ex)
         {
            return new DeviceFormReply { response = "Error", responsecode = "2", description = ex.Message };
         }
      }

      /// <summary>
      /// Process the form line item request.
      /// </summary>
      /// <param name="req">The request.</param>
      /// <param name="callback">The reply callback.</param>
      public void ProcessFormLineItem(DeviceFormLineItemRequest req, Action<DeviceFormReplyBase> callback)
      {
         Task.Run(() =>
         {
            DeviceFormReplyBase result = ProcessFormLineItemInternal(req);
            if (Debug) WriteLogXml(result);
            if (callback != null && result != null) callback(result);
         });
      }

      /// <summary>
      /// Processes the internal.
      /// </summary>
      /// <param name="request">The request.</param>
      /// <returns></returns>
      private DeviceFormReplyBase ProcessFormLineItemInternal(DeviceFormLineItemRequest request)
      {
         if (DeviceInterface == null)
            return new DeviceFormReplyBase { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };

         try
         {
            this.DeviceInterface.DeviceProcessFormLineItem(request);
            return null;
         }
         catch (Exception ex)
         {
            return new DeviceFormLineItemReply { response = "Error", responsecode = "2", description = ex.Message };
         }
      }

      /// <summary>
      /// End the form request.
      /// </summary>
      /// <param name="callback">The reply callback.</param>
      public void ProcessFormEnd(Action<DeviceFormReplyBase> callback)
      {
         Task.Run(() =>
         {
            DeviceFormReplyBase result = ProcessFormEndInternal();
            if (Debug) WriteLogXml(result);
            if (callback != null && result != null) callback(result);
         });
      }

      /// <summary>
      /// Processes the internal.
      /// </summary>
      /// <returns></returns>
      private DeviceFormReplyBase ProcessFormEndInternal()
      {
         if (DeviceInterface == null)
            return new DeviceFormReplyBase { response = "Error", responsecode = "2", description = ERROR_NOT_CONNECTED };

         try
         {
            this.DeviceInterface.DeviceProcessFormEnd();
            return null;
         }
         catch (Exception ex)
         {
            return new DeviceFormReply { response = "Error", responsecode = "2", description = ex.Message };
         }
      }

#endregion

   }
}
