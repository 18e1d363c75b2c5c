/*
 * Opens and closes a link to a card device through the RBA_SDK object held by the CommandManager,
 * then reads the device's state into dictionaries and lists that callers can query. When an
 * identity is given, Connect first takes a named mutex so only one connection per identity
 * proceeds at a time. It then sets timeouts, builds the settings for the chosen interface, calls
 * Connect and polls until the device reports connected or the connect timeout passes. After
 * connecting, a fixed chain of commands fills the state, and some steps read what earlier steps
 * stored. Failures are not thrown: each one sets ConnectedMessage, and most also enqueue an
 * ExceptionThrown command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace RaldaRio
{
    /// <summary>
    /// Implements IDisposable because a successful Connect with an identity leaves a named mutex
    /// owned until Dispose or the next Connect.
    /// </summary>
    internal class Connection : IDisposable
    {
        internal bool Connected { get; private set; }
        internal string ConnectedMessage { get; private set; }
        /// <summary>
        /// Assigned by GetRBAVersion during each successful connect. It is null before the first
        /// one.
        /// </summary>
        internal Ingenico.RuntimeVersion RBAVersion { get; private set; }

        internal Dictionary<string, string> DeviceHealthStats { get; private set; }
        internal Dictionary<string, string> DeviceCaracteristics { get; private set; }
        internal Dictionary<string, string> DeviceCapabilities { get; private set; }
        /// <summary>
        /// Only assigned when Connect is asked to check the version and the version is supported.
        /// The constructor never creates it, so it can stay null.
        /// </summary>
        internal Dictionary<string, decimal> ClessCVMRequiredLimit { get; private set; }
        /// <summary>
        /// Seven flags. Indexes 0 to 5 come from the key data lines "ENC_n", and index 6 comes from
        /// the configuration read in GetDeviceEncryptionState.
        /// </summary>
        internal List<bool> DeviceEncryption { get; private set; }
        /// <summary>
        /// Six placeholder pairs keyed 0 to 5, overwritten by KSN strings when the device reports
        /// that key number.
        /// </summary>
        internal List<KeyValuePair<int, string>> DeviceEncryptionKSN { get; private set; }
        internal bool IsISC { get; private set; }
        internal bool IsIPP { get; private set; }
        internal bool IsICM { get; private set; }
        internal bool IsIUP { get; private set; }
        internal bool IsCombinedReader { get; private set; }

        private CommandManager _commandManager;

        /// <summary>
        /// Built from the identity passed to Connect. It is also used in every log line about the
        /// mutex.
        /// </summary>
        private string ConnectionMutexName { get; set; }
        /// <summary>
        /// Null when no identity was given, when acquisition failed, or after Dispose.
        /// </summary>
        private Mutex ConnectionMutex { get; set; }
        /// <summary>
        /// Dispose sets this to null, so Connect falls back to a no-op logger instead of calling
        /// it.
        /// </summary>
        private Action<string> WriteLog { get; set; }

        internal Connection(CommandManager commandManager, Action<string> writeLog)
        {
            _commandManager = commandManager;
            WriteLog = writeLog;
            Connected = false;
            ConnectedMessage = "Not connected.";
            DeviceHealthStats = new Dictionary<string, string>();
            DeviceCaracteristics = new Dictionary<string, string>();
            DeviceCapabilities = new Dictionary<string, string>();
            // Seven false values, so every index from 0 to 6 can be assigned directly without
            // growing the list.
            DeviceEncryption = new List<bool>(new bool[7]);
            // Pre-filled so that an indexer assignment by device number works. A number outside 0
            // to 5 would make that assignment throw ArgumentOutOfRangeException.
            DeviceEncryptionKSN = new List<KeyValuePair<int, string>>(
                new KeyValuePair<int, string>[]
                {
                    new KeyValuePair<int, string>(0, ""),
                    new KeyValuePair<int, string>(1, ""),
                    new KeyValuePair<int, string>(2, ""),
                    new KeyValuePair<int, string>(3, ""),
                    new KeyValuePair<int, string>(4, ""),
                    new KeyValuePair<int, string>(5, ""),
                });
        }

        /// <summary>
        /// Passes false so Dispose logs a warning that the mutex is being released from the
        /// finalizer rather than by an explicit Dispose.
        /// </summary>
        ~Connection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Release and disposal sit in separate try blocks, so a failing ReleaseMutex still lets
        /// the handle be disposed. Mutex ownership belongs to the thread that acquired it, and
        /// whatever ReleaseMutex throws on another thread is only logged. A second call finds the
        /// mutex null and does nothing.
        /// </summary>
        public void Dispose(bool disposing)
        {
            try
            {
                if(ConnectionMutex != null)
                {
                    if(!disposing)
                    {
                        WriteLog($"Connection.Dispose: Warning. ConnectionMutex is been released using finalizer. Mutex Name: '{ConnectionMutexName}'.");
                    }
                    // Releasing first lets another Connect with the same identity acquire the
                    // mutex before this handle is closed.
                    try
                    {
                        ConnectionMutex.ReleaseMutex();
                        WriteLog($"Connection.Dispose: ConnectionMutex Released. Mutex Name: '{ConnectionMutexName}'.");
                    }
                    catch(Exception ex)
                    {
                        WriteLog($"Connection.Dispose: ConnectionMutex Release resulted in an exception. Mutex Name: '{ConnectionMutexName}'. Exception: {ex}");
                    }
                    try
                    {
                        ConnectionMutex.Dispose();
                        WriteLog($"Connection.Dispose: ConnectionMutex Disposed. Mutex Name: '{ConnectionMutexName}'.");
                    }
                    catch(Exception ex)
                    {
                        WriteLog($"Connection.Dispose: ConnectionMutex Disposal resulted in an exception. Mutex Name: '{ConnectionMutexName}'. Exception: {ex}");
                    }
                    // WriteLog is cleared only on this branch, so a Dispose that finds no mutex
                    // keeps the logger.
                    ConnectionMutex = null;
                    WriteLog = null;
                }
            }
            finally
            {
                // The finalizer is suppressed only on an explicit Dispose. Work already done by
                // the finalizer path needs no second pass.
                if(disposing)
                {
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// commSettings must be the subclass that matches its Interface value, or the casts below
        /// throw InvalidCastException. A null or empty identity skips the mutex entirely. The
        /// method never reports failure by throwing for the outcomes it checks, so callers read
        /// Connected and ConnectedMessage afterwards.
        /// </summary>
        internal void Connect(CommSettings commSettings, bool checkRBAVersion, string identity)
        {
            if(!string.IsNullOrEmpty(identity))
            {
                // Captured once here because Dispose may already have set WriteLog to null.
                Action<string> writeLog = WriteLog ?? new Action<string>(x => { });

                // A mutex held from an earlier connect on this instance is let go before a new one is taken.
                if(ConnectionMutex != null)
                {
                    try
                    {
                        ConnectionMutex.ReleaseMutex();
                    }
                    catch(Exception ex)
                    {
                        writeLog($"Connection.Connect: Mutex release exception. Mutex Name: '{ConnectionMutexName}'. Exception: {ex}");
                    }
                    ConnectionMutex.Dispose();
                    ConnectionMutex = null;
                }

                // The "Local\" prefix places the named mutex in the current session's namespace.
                // So two callers in one session with the same identity contend for it.
                ConnectionMutexName = @"Local\RBA22:" + identity;
                // initiallyOwned is false, so ownership comes only from WaitOne below.
                ConnectionMutex = new Mutex(false, ConnectionMutexName);
                // WaitOne(0) is tried once, then retried while retryCount-- > 0, which is true for
                // 10 down to 1. That gives 11 attempts about 100 ms apart, roughly one second in
                // all. When an attempt succeeds, && short-circuits and retryCount is not
                // decremented.
                int retryCount = 10;
                bool abandoned = false;
                bool haveMutex;
                try
                {
                    while(!(haveMutex = ConnectionMutex.WaitOne(0)) && retryCount-- > 0)
                    {
                        Task.Delay(100).Wait();
                    }
                }
                catch(AbandonedMutexException)
                {
                    abandoned = true;
                    haveMutex = true;
                }
                // On this path Connected is left unchanged and no ExceptionThrown is enqueued;
                // only the message and the log record the failure.
                if(!haveMutex)
                {
                    ConnectedMessage = "Connection Failed. Another connection in progress";
                    writeLog("Connection.Connect: " + ConnectedMessage);
                    try
                    {
                        ConnectionMutex.Dispose();
                    }
                    catch(Exception ex)
                    {
                        writeLog($"Connection.Connect: Mutex disposal exception: {ex}");
                    }
                    ConnectionMutex = null;
                    return;
                }

                string message = $"Connection.Connect: ConnectionMutex Obtained. Mutex Name: '{ConnectionMutexName}'.";
                if (abandoned)
                    message += " (Warning: The mutex was abandoned)";
                writeLog(message);
            }
            var resultCode = RBA_SDK.ERROR_ID.SUCCESS;
            // Timeouts are applied before Connect so they already govern the connect attempt
            // itself.
            RBA_SDK.SETTINGS_COMM_TIMEOUTS commTimeoutSettings = new RBA_SDK.SETTINGS_COMM_TIMEOUTS
            {
                ConnectTimeout = commSettings.ConnectTimeout,
                ReceiveTimeout = commSettings.ReceiveTimeout,
                SendTimeout = commSettings.SendTimeout,
            };
            if( (resultCode = _commandManager._rba.SetCommTimeouts(commTimeoutSettings)) != RBA_SDK.ERROR_ID.SUCCESS )
            {
                ConnectedMessage = "Connection Failed";
                _commandManager.EnqueueRequest(new Commands.ExceptionThrown(new ApplicationException($"Failed to initialize the communication timeout settings (RBA_SDK.DLL) - [{resultCode}]")));
                return;
            }

            // portInfo only feeds the success message and error texts.
            string portInfo = "";
            RBA_SDK.SETTINGS_COMMUNICATION commSettingsCS = default(RBA_SDK.SETTINGS_COMMUNICATION);
            // The interface id is the numeric value of the CommInterface enum, which must match
            // what RBA_SDK expects.
            commSettingsCS.interface_id = (uint)commSettings.Interface;
            switch(commSettings.Interface)
            {
                case CommInterface.Ethernet:
                {
                    commSettingsCS.ip_config = default(RBA_SDK.SETTINGS_ETHERNET);
                    commSettingsCS.ip_config.IP = ((EthernetInterface)commSettings).IP;
                    commSettingsCS.ip_config.Port = ((EthernetInterface)commSettings).Port;

                    portInfo = commSettingsCS.ip_config.IP + ":" + commSettingsCS.ip_config.Port;
                }
                break;
                case CommInterface.Serial:
                {
                    commSettingsCS.rs232_config = default(RBA_SDK.SETTINGS_RS232);
                    commSettingsCS.rs232_config.AutoDetect = (uint)((SerialInterface)commSettings).AutoDetect;
                    commSettingsCS.rs232_config.ComPort = ((SerialInterface)commSettings).ComPort;
                    commSettingsCS.rs232_config.BaudRate = (uint)((SerialInterface)commSettings).BaudRate;
                    commSettingsCS.rs232_config.DataBits = (uint)((SerialInterface)commSettings).DataBits;
                    commSettingsCS.rs232_config.StopBits = (uint)((SerialInterface)commSettings).StopBits;
                    commSettingsCS.rs232_config.Parity = (uint)((SerialInterface)commSettings).Parity;
                    commSettingsCS.rs232_config.FlowControl = (uint)((SerialInterface)commSettings).FlowControl;

                    portInfo = commSettingsCS.rs232_config.ComPort;
                }
                break;
                case CommInterface.UsbHid:
                {
                    commSettingsCS.usbhid_config = default(RBA_SDK.SETTINGS_USB_HID);
                    commSettingsCS.usbhid_config.autoDetect = (uint)((USBInterface)commSettings).AutoDetect;
                    commSettingsCS.usbhid_config.product_id = ((USBInterface)commSettings).ProductId;
                    commSettingsCS.usbhid_config.vendor_id = ((USBInterface)commSettings).VendorId;

                    portInfo = commSettingsCS.usbhid_config.product_id.ToString() + " - " + commSettingsCS.usbhid_config.vendor_id.ToString();
                }
                break;
                // On this return and the later failure returns, a mutex taken above stays owned
                // until Dispose or the next Connect.
                default:
                {
                    ConnectedMessage = "Connection Failed";
                    _commandManager.EnqueueRequest(new Commands.ExceptionThrown(new ApplicationException("Unsupported communication interface.")));
                    return;
                }
            }

            if( (resultCode = _commandManager._rba.Connect(commSettingsCS)) != RBA_SDK.ERROR_ID.SUCCESS )
            {
                ConnectedMessage = "Connection Failed";
                _commandManager.EnqueueRequest(new Commands.ExceptionThrown(new ApplicationException($"Connect to device on {portInfo} failed (RBA_SDK.DLL) - [{resultCode}]")));
                return;
            }
            else
            {
                // ConnectTimeout is treated as milliseconds for the deadline. For example, 5000
                // lets the loop poll about 50 times at 100 ms. If the deadline passes, the loop
                // simply ends with Connected still false and no error enqueued.
                DateTime time = DateTime.Now.Add(TimeSpan.FromMilliseconds(commSettings.ConnectTimeout));
                do
                {
                    if( _commandManager._rba.GetConnectionStatus() == RBA_SDK.CONNECTION_STATUS.CONS_CONNECTED)
                    {
                        // Order matters here. GetDeviceCaracteristics reads
                        // DeviceHealthStats["MANUFACTURE_DATE"], GetDeviceCapabilities reads
                        // DeviceCaracteristics, and the version check below needs RBAVersion. Any
                        // of these can throw, for example KeyNotFoundException, and that would
                        // propagate out of Connect.
                        SetDeviceDateTime();
                        GetDeviceEncryptionState();
                        GetDeviceHealthStats();
                        GetDeviceCaracteristics();
                        GetDeviceCapabilities();
                        GetRBAVersion();

                        // Set before the version check. So on an unsupported version, Disconnect
                        // is what sets Connected back to false, and the message is then
                        // overwritten.
                        Connected = true;
                        ConnectedMessage = "Connected: " + portInfo;

                        if(checkRBAVersion)
                        {
                            if(Constants.SupportedRBAVersion.Contains(RBAVersion.Version))
                            {
                                ClessCVMRequiredLimit = GetClessCVMLimits();
                            }
                            else
                            {
                                Disconnect();
                                // Reads entries 0 and 1, so Constants.SupportedRBAVersion must
                                // hold at least two versions for this path.
                                ConnectedMessage = $"Disconnected: required RBA version is '{Constants.SupportedRBAVersion[0]}' or '{Constants.SupportedRBAVersion[1]}' (iUP250)'; device is running version '{RBAVersion.Version}'.";
                            }
                        }
                        break;
                    }
                    Thread.Sleep(100);
                } while(DateTime.Now < time);
            }
        }

        /// <summary>
        /// After a successful Disconnect call, the loop polls with no timeout until the status is
        /// anything other than CONS_CONNECTED. It does not touch the connection mutex.
        /// </summary>
        internal void Disconnect()
        {
            var resultCode = RBA_SDK.ERROR_ID.SUCCESS;
            if( (resultCode = _commandManager._rba.Disconnect()) != RBA_SDK.ERROR_ID.SUCCESS )
            {
                ConnectedMessage = "Error Disconnecting";
                _commandManager.EnqueueRequest(new Commands.ExceptionThrown(new ApplicationException($"Disconnect to device call failed (RBA_SDK.DLL) - [{resultCode}]")));
                return;
            }
            else
            {
                RBA_SDK.CONNECTION_STATUS connectionStatus;
                while((connectionStatus = _commandManager._rba.GetConnectionStatus()) == RBA_SDK.CONNECTION_STATUS.CONS_CONNECTED)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Connected = false;
                ConnectedMessage = "Disconnected";
            }
        }

        /// <summary>
        /// The Reboot command's outcome is not checked; the state is marked disconnected right
        /// after Execute returns. The mutex stays owned.
        /// </summary>
        internal void Reboot()
        {
            Commands.Command command = new Commands.Reboot();
            _commandManager.Execute(command);
            Connected = false;
            ConnectedMessage = "Rebooted";
        }

        private void ConnectedHandler()
        {
            _commandManager.EnqueueRequest(new Commands.LogMessage("In ConnectedHandler()", false));
        }

        private void DisconnectedHandler()
        {
            _commandManager.EnqueueRequest(new Commands.LogMessage("In DisconnectedHandler()", false));
        }

        /// <summary>
        /// First throws InvalidOperationException if the response has no RES_APPLICATION_IDENTIFIER
        /// parameter.
        /// </summary>
        private void GetRBAVersion()
        {
            Commands.Command command = new Commands.ApplicationIDRequest();
            _commandManager.Execute(command);
            string rbaVersion = command.ResponseParameterList.First(x => x.ParameterId == RBA_SDK.RESPONSE_PARAMETER_ID.RES_APPLICATION_IDENTIFIER).Value;
            RBAVersion = new Ingenico.RuntimeVersion 
            { 
                Name = "RBA", 
                Version = rbaVersion
            };
        }

        private void SetDeviceDateTime()
        {
            DateTime now = DateTime.Now;
            // DATE is month and day, two digits each, followed by the last two digits of the year,
            // so month 3, day 7 starts with "0307". TIME is HHmmss in 24-hour form, so 9:05:02
            // gives "090502".
            Commands.Command command = new Commands.SetVariableRequest(VariableId.DATE, now.Month.ToString("D2") + now.Day.ToString("D2") + now.Year.ToString().Substring(2, 2), false);
            _commandManager.Execute(command);
            command = new Commands.SetVariableRequest(VariableId.TIME, now.Hour.ToString("D2") + now.Minute.ToString("D2") + now.Second.ToString("D2"), false);
            _commandManager.Execute(command);
        }

        private void GetDeviceEncryptionState()
        {
            Commands.Command command = new Commands.DeviceKeyData();
            _commandManager.Execute(command);
            // Response parameter 2 carries the key data as '\n'-separated lines. Empty lines are
            // dropped.
            string keyData = command.ResponseParameterList[2].Value;
            string[] encryptedDevicesData = keyData.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Key data format: "ENC_n=KSN" where n is the encrypted device number (0-5)
            foreach(string encryptedDevice in encryptedDevicesData)
            {
                string[] encryptedDeviceNumData = encryptedDevice.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // Substring(4) keeps everything after the first four characters, so "ENC_3=ABC"
                // yields "3", and key 3 gets KSN "ABC". A line with nothing after '=' gives a
                // one-element array, and reading [1] throws IndexOutOfRangeException.
                string encryptedDeviceNumber = encryptedDeviceNumData[0].Substring(4); // Remove "ENC_" prefix
                int key = int.Parse(encryptedDeviceNumber);
                // Flags are only ever set to true here, never reset, so a number reported on an
                // earlier connect stays true.
                DeviceEncryption[key] = true;
                DeviceEncryptionKSN[key] = new KeyValuePair<int, string>(key, encryptedDeviceNumData[1]);
            }

            command = new Commands.ConfigurationRead(new List<Configuration.DFSParameter>{ new Configuration.DFSParameter { Group = "0091", Index = "0001" } });
            _commandManager.Execute(command);
            // Parameter 3 of the configuration response must be exactly "11" for flag 6 to be
            // true; any other value sets it false.
            DeviceEncryption[6] = (command.ResponseParameterList[3].Value.Equals("11") ? true : false);
        }

        private void GetDeviceHealthStats()
        {
            Commands.Command command = new Commands.HealthStat(HealthStatRequestType.Retrieve);
            // Cleared before Add, so reconnecting does not hit duplicate-key errors. A response
            // with two parameters of the same id would still make Add throw ArgumentException.
            DeviceHealthStats.Clear();
            _commandManager.Execute(command);
            foreach(var response in command.ResponseParameterList)
            {
                string item = response.ParameterId.ToString();

                // This strips everything up to and including "RES_", so RES_MANUFACTURE_DATE
                // becomes MANUFACTURE_DATE. These dictionaries are cleared before they are
                // filled, so each connect refills them.
                int indexOfRES = item.IndexOf("RES_") + "RES_".Length;

                DeviceHealthStats.Add(item.Substring(indexOfRES), response.Value);
            }
        }

        private void GetDeviceCaracteristics()
        {
            Commands.Command command = new Commands.UnitDataRequest();
            DeviceCaracteristics.Clear();
            _commandManager.Execute(command);
            foreach(var response in command.ResponseParameterList)
            {
                string item = response.ParameterId.ToString();

                int indexOfRES = item.IndexOf("RES_") + "RES_".Length;

                DeviceCaracteristics.Add(item.Substring(indexOfRES), response.Value);
            }

            string deviceName = null;

            // The first three characters of DEVICE select the family. DEVICE must exist and have
            // at least three characters. An unrecognised family returns early, so no serial prefix
            // is added.
            switch(DeviceCaracteristics["DEVICE"].Substring(0, 3))
            {
                case "iSC":
                    IsISC = true;
                    IsCombinedReader = false;
                    deviceName = "SC";
                    break;
                case "iPP":
                    IsIPP = true;
                    IsCombinedReader = false;
                    deviceName = "PP";
                    break;
                case "iCM":
                    IsICM = true;
                    IsCombinedReader = false;
                    deviceName = "PP";
                    break;
                case "iUC":
                case "iUP":
                    IsIUP = true;
                    deviceName = "UN";
                    // True only when UNIT_SERIAL_NUMBER splits into exactly three comma-separated
                    // parts, e.g. "a,b,c".
                    IsCombinedReader = DeviceCaracteristics["UNIT_SERIAL_NUMBER"].Split(',').Length == 3;
                    break;
                default:
                    return;
            }

            // Serials shorter than 15 characters get a prefix. If MANUFACTURE_DATE parses, the
            // prefix is two-digit year, three-digit day of year, then family code. For example,
            // year ending 21, day 45 and "UN" turn "1234567" into "21045UN1234567". If the date
            // does not parse, only the family code is prefixed. The dictionary is refilled on
            // every connect, so the prefix is never applied twice.
            if(DeviceCaracteristics["MANUFACTURING_SERIAL_NUMBER"].Length < 15)
            {
                // TryParse uses the current culture. The key lookup itself throws
                // KeyNotFoundException if the health stats lack MANUFACTURE_DATE.
                if(DateTime.TryParse(DeviceHealthStats["MANUFACTURE_DATE"], out DateTime dt))
                {

                    deviceName = (dt.Year.ToString().Substring(2, 2)
                                 + dt.DayOfYear.ToString("D3")
                                 + deviceName);
                }
                DeviceCaracteristics["MANUFACTURING_SERIAL_NUMBER"] = deviceName + DeviceCaracteristics["MANUFACTURING_SERIAL_NUMBER"];
            }
        }

        private void GetDeviceCapabilities()
        {
            // Cleared first because every entry below is added with Add, which would throw on a
            // second connect. Values are stored as "True" or "False" from bool.ToString().
            DeviceCapabilities.Clear();
            if(DeviceCaracteristics["MOB_DEV_BATTERY_LEVEL"].Equals("N/A"))
            {
                DeviceCapabilities.Add("Mobile", false.ToString());
            }
            else
            {
                DeviceCapabilities.Add("Mobile", true.ToString());
            }

            switch(DeviceCaracteristics["DEVICE"].Substring(0, 3))
            {
                case "iSC":
                    DeviceCapabilities.Add("Signature", true.ToString());
                    break;
                case "iPP":
                    DeviceCapabilities.Add("Signature", false.ToString());
                    break;
                case "iCM":
                    DeviceCapabilities.Add("Signature", false.ToString());
                    break;
                case "iUP":
                    DeviceCapabilities.Add("Signature", false.ToString());
                    break;
                default:
                    DeviceCapabilities.Add("Signature", "?");
                    break;
            }

            // MSR is set true for every device without consulting the characteristics.
            DeviceCapabilities.Add("MSR", true.ToString());

            if(DeviceCaracteristics["EMV_DC_KERNEL_TYPE"].Equals("0000"))
            {
                DeviceCapabilities.Add("EMV", false.ToString());
            }
            else
            {
                DeviceCapabilities.Add("EMV", true.ToString());
            }

            // The per-scheme contactless entries are added only when CLESS is "YES". Consumers
            // cannot assume those keys exist otherwise.
            if(DeviceCaracteristics["CLESS_INTERFACE_IS_SUPPORTED"].Equals("YES"))
            {
                DeviceCapabilities.Add("CLESS", true.ToString());

                // Either kernel version being anything other than "NONE" is enough.
                if(!DeviceCaracteristics["CLESS_EXPRESSPAY_V3_KERNEL_TYPE"].Equals("NONE")
                   || !DeviceCaracteristics["CLESS_EXPRESSPAY_V2_KERNEL_TYPE"].Equals("NONE"))
                {
                    DeviceCapabilities.Add("ContactlessAmericanExpress", true.ToString());
                }
                else
                {
                    DeviceCapabilities.Add("ContactlessAmericanExpress", false.ToString());
                }

                if(!DeviceCaracteristics["CLESS_DISCOVER_KERNEL_TYPE"].Equals("NONE"))
                {
                    DeviceCapabilities.Add("ContactlessDiscover", true.ToString());
                }
                else
                {
                    DeviceCapabilities.Add("ContactlessDiscover", false.ToString());
                }

                if(!DeviceCaracteristics["CLESS_INTERAC_KERNEL_TYPE"].Equals("NONE"))
                {
                    DeviceCapabilities.Add("ContactlessInterac", true.ToString());
                }
                else
                {
                    DeviceCapabilities.Add("ContactlessInterac", false.ToString());
                }

                // A kernel type or an app type other than "NONE" is enough.
                if(!DeviceCaracteristics["CLESS_PAYPASS_V3_KERNEL_TYPE"].Equals("NONE")
                   || !DeviceCaracteristics["CLESS_PAYPASS_V3_APP_TYPE"].Equals("NONE"))
                {
                    DeviceCapabilities.Add("ContactlessMasterCard", true.ToString());
                }
                else
                {
                    DeviceCapabilities.Add("ContactlessMasterCard", false.ToString());
                }

                if(!DeviceCaracteristics["CLESS_VISA_PAYWAVE_KERNEL_TYPE"].Equals("NONE"))
                {
                    DeviceCapabilities.Add("ContactlessVisa", true.ToString());
                }
                else
                {
                    DeviceCapabilities.Add("ContactlessVisa", false.ToString());
                }
            }
            else
            {
                DeviceCapabilities.Add("CLESS", false.ToString());
            }
        }

        /// <summary>
        /// Reads the user variables for the connected version and takes the value of entry 1 in
        /// Current, a '|'-separated list of "name=amount". For example, "A=25.00|B=100" gives A =
        /// 25.00 and B = 100. Entries without '=' are skipped, a repeated name makes Add throw, and
        /// decimal.Parse uses the current culture and throws on a non-numeric amount.
        /// </summary>
        private Dictionary<string, decimal> GetClessCVMLimits()
        {
            var limits = new Dictionary<string, decimal>();

            Configuration.DFS_UserVariables cs = new Configuration.DFS_UserVariables(RBAVersion.Version);
            cs.Read(_commandManager);
            var contactlessCVMs = cs.Current[1].Value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach(var cvm in contactlessCVMs)
            {
                int division = cvm.IndexOf('=');
                if(division > -1)
                {
                    // The pre-increment moves past '=' so only the amount text is parsed.
                    limits.Add(cvm.Substring(0, division), decimal.Parse(cvm.Substring(++division)));
                }
            }

            return limits;
        }
    }
}
