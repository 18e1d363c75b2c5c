/*
 * Wraps the RBA_SDK pin pad API behind IDevice. The constructor initializes the SDK and registers
 * the log, connect, disconnect and pinpad handlers; Connect and Disconnect drive the link, and
 * Dispose shuts the SDK down. Messages from the device enter through PinPadMsgHandler, which reads
 * that message's parameters and tags from the SDK and passes them to the client callback as
 * name/value pairs. Outgoing work goes through Execute, which for each command sets request
 * parameters and tags, processes the message, and reads response values back into caller-supplied
 * lists keyed by the command's position. Environment, Caracteristics and Capabilities are lazily
 * cached device queries built on Execute and cleared on disconnect; ConnectedMsgHandler reads
 * Environment to reject RBA versions below MIN_RBA before it reports a connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using RBA_SDK;

namespace TaldeTo.Devices.Ingenico
{
    /// <summary>
    /// Ingenico implementation
    /// </summary>
    public class Ingenico : IDevice, IDisposable
    {
        #region Constants

        /// <summary>
        /// Lowest accepted RBA application version. ConnectedMsgHandler splits it on '.' and
        /// compares each part as an integer, so the part "02" counts as 2 and a device part "2"
        /// matches it.
        /// </summary>
        private const string MIN_RBA = "16.02";
        public const char STX = '\u0002';
        public const char ETX = '\u0003';
        /// <summary>
        /// GS and FS are placed into raw requests by Execute(string, string, List&lt;String&gt;)
        /// wherever a parameter is exactly "&lt;GS&gt;" or "&lt;FS&gt;".
        /// </summary>
        public const char GS = '\u001D';
        public const char FS = '\u001C';
        public const string STEP_LIST = "ABCDEFGHIJKLMNOPQRST";

        #endregion


        #region Events

        /// <summary>
        /// Receives every message sent to the client: the command id, name/value pairs, an optional
        /// tag list, and a flag. The tag list is null except in some EMV cases, and every call in
        /// this class passes false for the flag.
        /// </summary>
        private Action<CommandId, List<KeyValuePair<string, string>>, List<Tag>, bool> _clientCallback;

        #endregion


        #region Fields

        private object _syncObject = new object();
        /// <summary>
        /// Set at the end of Dispose(bool), so a second Dispose call or a later finalizer run
        /// returns early and RBA_API.Shutdown runs at most once per instance.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Log back to the client.
        /// </summary>
        private Action<string> _clientLogCallback;
        /// <summary>
        /// When connected to the device it see is this version sufficient?
        /// </summary>
        private string _unsupportedRBAVersionMessage;

        #endregion


        #region Properties

        /// <summary>
        /// Becomes true only in ConnectedMsgHandler, after the RBA version passes the check against
        /// MIN_RBA. It becomes false in DisconnectedMsgHandler, and the client sees it as the
        /// "Connected" value.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Whether or the device is connected
        /// </summary>
        public bool Connected
        {
            get
            {
                return _connected;
            }
        }
        /// <summary>
        /// Does Dictionary contains versions that are provided by the Ingenico.
        /// </summary>
        private Dictionary<string, EnvironmentVersion> _environment;
        /// <summary>
        /// Dictionary of the software environment versions.
        /// Gets from cache after first run of Environment getter.
        /// </summary>
        public Dictionary<string, EnvironmentVersion> Environment
        {
            get
            {
                // The first read after construction or after a disconnect runs GetEnvironment,
                // which sends an ApplicationId command to the device. DisconnectedMsgHandler
                // resets this cache to null, so after a reconnect the device is queried again.
                if (_environment == null)
                {
                    _environment = GetEnvironment();
                }
                return _environment;
            }
        }

        private Dictionary<string, string> _caracteristics;
        /// <summary>
        /// Unit data of the device.
        /// </summary>
        public Dictionary<string, string> Caracteristics
        {
            get
            {
                // Built on first use by a UnitData query, and possibly a HealthStat query when the
                // serial number is extended. GetCapabilities reads this property, so reading
                // Capabilities first also fills this cache.
                if (_caracteristics == null)
                {
                    _caracteristics = GetCaracteristics();
                }
                return _caracteristics;
            }
        }

        private Dictionary<string, string> _capabilities;
        /// <summary>
        /// Capabilities of the device.
        /// </summary>
        public Dictionary<string, string> Capabilities
        {
            get
            {
                // GetCapabilities sends no message of its own; it only derives entries from
                // Caracteristics values, which may trigger the device queries above on first use.
                if (_capabilities == null)
                {
                    _capabilities = GetCapabilities();
                }
                return _capabilities;
            }
        }

        #endregion


        #region Constructors

        /// <summary>
        /// A Ingenico device object
        /// </summary>
        /// <param name="clientCallback">The callback for the client on new messages from the device.</param>
        /// <param name="clientLogCallback">The callback for the client for the current log writer.</param>
        public Ingenico(Action<CommandId, List<KeyValuePair<string, string>>, List<Tag>, bool> clientCallback, Action<string> clientLogCallback)
        {
            // SDK initialization must succeed before any handler is registered. If it fails, the
            // exception leaves both client callbacks and all SDK handlers unset.
            RBA_SDK.ERROR_ID retVal;

            // Initializes the SDK
            if ((retVal = RBA_SDK.RBA_API.Initialize()) != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("Failed to initialize the SDK (RBA_SDK.DLL) - [{0}]", retVal));

            // The callbacks are stored before the SDK handlers are registered, so any handler that
            // runs after registration can reach the client.
            _clientCallback = clientCallback;
            _clientLogCallback = clientLogCallback;

            // Set the log callback
            RBA_SDK.RBA_API.logHandler = this.logHandler;
            // At verbose level every SDK log line reaches logHandler and, when a log callback was
            // given, the client.
            RBA_SDK.RBA_API.SetDefaultLogLevel((LOG_LEVEL)schemaLOG_LEVEL.VERBOSE);

            // Set the disconnected callback
            if ((retVal = (RBA_SDK.ERROR_ID) RBA_SDK.RBA_API.SetNotifyRbaDisconnected(this.DisconnectedMsgHandler)) != 0)
            {
                // The registration result is compared with zero, so any nonzero code aborts
                // construction. The conversion to ERROR_ID through its own name yields the same
                // value and is used only to format the exception text.
                ERROR_ID error = (ERROR_ID)Enum.Parse(typeof(ERROR_ID), retVal.ToString());
                throw new ApplicationException(string.Format("Failed to set the disconnected callback (RBA_SDK.DLL) - [{0}]", error));
            }

            // Set the connected callback
            if ((retVal = (RBA_SDK.ERROR_ID) RBA_SDK.RBA_API.SetNotifyRbaConnected(this.ConnectedMsgHandler)) != 0)
            {
                // Same check for the connected handler. Once registered, ConnectedMsgHandler
                // handles each connection reported to it, which includes querying the device
                // version.
                ERROR_ID error = (ERROR_ID)Enum.Parse(typeof(ERROR_ID), retVal.ToString());
                throw new ApplicationException(string.Format("Failed to set the connected callback (RBA_SDK.DLL) - [{0}]", error));
            }

            // Set the pinpad message handler
            RBA_SDK.RBA_API.pinpadHandler = this.PinPadMsgHandler;
        }

        #endregion


        #region Connecting

        /// <summary>
        /// Connect to the device.
        /// </summary>
        /// <param name="commSettings"></param>
        public void Connect(CommSettings commSettings)
        {
            // Connect only opens the link. _connected and the client's Connected notice come later
            // from ConnectedMsgHandler.
            RBA_SDK.ERROR_ID retVal;

            SETTINGS_COMM_TIMEOUTS commTimeouts = new SETTINGS_COMM_TIMEOUTS();
            commTimeouts.ConnectTimeout = commSettings.ConnectTimeout;
            commTimeouts.ReceiveTimeout = commSettings.ReceiveTimeout;
            commTimeouts.SendTimeout = commSettings.SendTimeout;

            // Timeouts are applied to the SDK before the connection settings are built, so they
            // are already in effect for the RBA_API.Connect call at the end.
            if ((retVal = RBA_SDK.RBA_API.SetCommTimeouts(commTimeouts)) != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("Failed to initialize the communication timeout settings (RBA_SDK.DLL) - [{0}]", retVal));

            SETTINGS_COMMUNICATION settings = new SETTINGS_COMMUNICATION();
            // The CommInterface value is passed through as the SDK interface id without mapping.
            settings.interface_id = (uint)commSettings.Interface;

            // commSettings must be the subclass that matches Interface (EthernetInterface,
            // SerialInterface or USBInterface). A mismatch makes the cast throw
            // InvalidCastException. Only the sub-structure for the chosen interface is filled in;
            // the others keep their defaults.
            switch (commSettings.Interface)
            {
                case CommInterface.Ethernet:
                    settings.ip_config = new SETTINGS_ETHERNET();
                    settings.ip_config.IP = ((EthernetInterface)commSettings).IP;
                    settings.ip_config.Port = ((EthernetInterface)commSettings).Port;
                    break;
                case CommInterface.Serial:
                    settings.rs232_config = new SETTINGS_RS232();
                    settings.rs232_config.AutoDetect = (uint)((SerialInterface)commSettings).AutoDetect;
                    settings.rs232_config.ComPort = ((SerialInterface)commSettings).ComPort;
                    settings.rs232_config.BaudRate = (uint)((SerialInterface)commSettings).BaudRate;
                    settings.rs232_config.DataBits = (uint)((SerialInterface)commSettings).DataBits;
                    settings.rs232_config.StopBits = (uint)((SerialInterface)commSettings).StopBits;
                    settings.rs232_config.Parity = (uint)((SerialInterface)commSettings).Parity;
                    settings.rs232_config.FlowControl = (uint)((SerialInterface)commSettings).FlowControl;
                    break;
                case CommInterface.UsbHid:
                    settings.usbhid_config = new SETTINGS_USB_HID();
                    settings.usbhid_config.autoDetect = (uint)((USBInterface)commSettings).AutoDetect;
                    settings.usbhid_config.product_id = ((USBInterface)commSettings).ProductId;
                    settings.usbhid_config.vendor_id = ((USBInterface)commSettings).VendorId;
                    break;
                // Any interface value outside the three cases stops here, before the SDK is asked
                // to connect.
                default:
                    throw new ApplicationException("Unsupported communication interface.");
            }

            // A successful return does not set _connected. That happens in ConnectedMsgHandler
            // once the connected handler runs and the version check passes.
            if ((retVal = RBA_SDK.RBA_API.Connect(settings)) != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("Connect to device call failed (RBA_SDK.DLL) - [{0}]", retVal));
        }

        /// <summary>
        /// Disconnect from the device.
        /// </summary>
        public void Disconnect()
        {
            RBA_SDK.ERROR_ID retVal;

            // A failed SDK disconnect throws before the status check, so the caches and _connected
            // are left as they were.
            if ((retVal = RBA_SDK.RBA_API.Disconnect()) != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("Disconnect to device call failed (RBA_SDK.DLL) - [{0}]", retVal));

            // Check is socket is not socketed.
            CONNECTION_STATUS connectionStatus = RBA_SDK.RBA_API.GetConnectionStatus();
            // If the SDK still reports any status other than DISCONNECTED, the handler is called
            // directly, so the caches are cleared, _connected becomes false and the client is
            // told, the same as a disconnect notice.
            if (connectionStatus != CONNECTION_STATUS.DISCONNECTED)
            {
                DisconnectedMsgHandler();
            }
        }

        /// <summary>
        /// Attempt to reconnect to the device.
        /// </summary>
        public void Reconnect()
        {
            // Reconnect only forwards to the SDK. Connection state and caches are updated by the
            // registered connected and disconnected handlers, not here.
            RBA_SDK.ERROR_ID retVal;

            if ((retVal = RBA_SDK.RBA_API.Reconnect()) != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("Reconnect to device call failed (RBA_SDK.DLL) - [{0}]", retVal));
        }

        internal void ConnectedMsgHandler()
        {
            // Reading Environment sends an ApplicationId command and caches the answer; its "RBA"
            // entry is the device application version. Parts are compared left to right with
            // MIN_RBA: the first smaller part rejects, and the first larger part accepts at once.
            // Examples: "16.1" fails on 1 < 2, "17.0" passes on 17 > 16, and "16.02.5" passes
            // after every MIN_RBA part ties. A non-numeric part makes int.Parse throw
            // FormatException.
            string rbaVersionString = Environment["RBA"].Version;
            string[] rbaVersionComponents = rbaVersionString.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            string[] minVersionComponents = MIN_RBA.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            int rbaVersionPosition = 0;
            int minPosition = 0;
            bool checkVersionAboveMinVersionComponents = false;
            for (; rbaVersionPosition < rbaVersionComponents.Length && minPosition < minVersionComponents.Length; rbaVersionPosition++, minPosition++)
            {
                if (int.Parse(rbaVersionComponents[rbaVersionPosition]) < int.Parse(minVersionComponents[minPosition]))
                {
                    // On rejection the message text is stored for PinPadMsgHandler, the link is
                    // dropped, and the client gets UnsupportedRBAVersion. _connected is not set to
                    // true on this path.
                    _unsupportedRBAVersionMessage = "RBA v" + rbaVersionString + "; min v" + MIN_RBA;
                    Disconnect();
                    PinPadMsgHandler((MESSAGE_ID)CommandId.UnsupportedRBAVersion);
                    return;
                }
                if (int.Parse(rbaVersionComponents[rbaVersionPosition]) > int.Parse(minVersionComponents[minPosition]))
                {
                    checkVersionAboveMinVersionComponents = true;
                    break;
                }
            }
            // Reached only when every compared part tied. If the device version has fewer parts
            // than MIN_RBA, the leftover MIN_RBA parts must all be zero. For example "16" fails
            // because the leftover "02" is 2 > 0, while "16.02" with equal lengths skips this
            // check and passes.
            if (!checkVersionAboveMinVersionComponents)
            {
                if (rbaVersionComponents.Length < minVersionComponents.Length)
                {
                    for (; minPosition < minVersionComponents.Length; minPosition++)
                    {
                        if (0 < int.Parse(minVersionComponents[minPosition]))
                        {
                            _unsupportedRBAVersionMessage = "RBA v" + rbaVersionString + "; min v" + MIN_RBA;
                            Disconnect();
                            PinPadMsgHandler((MESSAGE_ID)CommandId.UnsupportedRBAVersion);
                            return;
                        }
                    }
                }
            }
            // _connected is set before the notice, so the client reads "True" in the Connected
            // pair.
            _connected = true;
            PinPadMsgHandler((MESSAGE_ID)CommandId.Connected);
        }

        internal void DisconnectedMsgHandler()
        {
            // Clearing the three caches forces fresh device queries after the next connection,
            // because each property getter rebuilds its cache when it is null.
            _environment  = null;
            _caracteristics = null;
            _capabilities = null;
            _connected = false;
            // The client is told through CommandId.Connected; its "Connected" value reads "False"
            // because _connected was cleared just before.
            PinPadMsgHandler((MESSAGE_ID)CommandId.Connected);
        }

        /// <summary>
        /// Dispatches on the message id cast to CommandId. Most cases list the response fields for
        /// that message, fill them through GetParameterValues, and pass one pair per field to the
        /// client, keyed by the ParameterId name. The order of the list is the order of the pairs
        /// the client sees. EMV cases also drain the message's tags from the SDK.
        /// </summary>
        internal void PinPadMsgHandler(MESSAGE_ID msgId)
        {
            List<ValueParameter> list = null;
            List<KeyValuePair<string, string>> outList = null;
            List<Tag> tagList = null;
            string emvTags = null;

            switch ((CommandId)msgId)
            {
                // The text was stored by ConnectedMsgHandler just before this call, in the form
                // "RBA v<device>; min v16.02".
                case CommandId.UnsupportedRBAVersion:
                    outList = new List<KeyValuePair<string, string>>();
                    outList.Add(new KeyValuePair<string, string>(CommandId.UnsupportedRBAVersion.ToString(), _unsupportedRBAVersionMessage));
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.Connected:
                    outList = new List<KeyValuePair<string, string>>();
                    // The value is bool.ToString, so it is "True" or "False". The same message id
                    // is sent on both connect and disconnect, and only this value tells them
                    // apart.
                    outList.Add(new KeyValuePair<string, string>("Connected", _connected.ToString()));
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.Offline:
                    list = new List<ValueParameter>();
                    // Only one field is read for this message. A GetParam code of -152 is accepted
                    // in GetParameterValues, so the value may come back as whatever GetParam
                    // returned with that code.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.OfflineRESReasonCode });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.Exception:
                    // No fields are read; the client gets an empty pair list and a null tag list.
                    _clientCallback((CommandId)msgId, new List<KeyValuePair<string, string>>(), null, false);
                    break;

                case CommandId.NumericInput:
                    list = new List<ValueParameter>();
                    // Exit type comes first, then input data, so the client sees the pairs in that
                    // order.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.NumericInputRESExitType });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.NumericInputRESInputData });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.CardStatus:
                    list = new List<ValueParameter>();
                    // Four status fields are read, each becoming one pair keyed by its ParameterId
                    // name.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardStatusRESCardStatus });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardStatusRESCardType });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardStatusRESMsgVersion });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardStatusRESTransactionType });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.HardReset:
                    list = new List<ValueParameter>();
                    list.Add(new ValueParameter() { ParameterId = ParameterId.HardResetRESDestination });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.CardRead:
                    list = new List<ValueParameter>();
                    // All track, PAN and account fields are read in the order listed, and each
                    // becomes a pair keyed by its ParameterId name.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESSource });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESEncryption });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESTrack1Status });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESTrack2Status });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESTrack3Status });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESTrack1 });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESTrack2 });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESTrack3 });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESPAN });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESMaskedPAN });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESExpirationDate });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.CardReadRESAccountName });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.FormEntry:
                    list = new List<ValueParameter>();
                    // Four form-entry fields are read in the order listed, each one pair for the
                    // client.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.FormEntryRESExitType });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.FormEntryRESKeyId });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.FormEntryRESButtonId });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.FormEntryRESButtonState });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.Authorization:
                    list = new List<ValueParameter>();
                    // These ids carry REQ in their names but are read the same way as the RES
                    // fields of other cases, through GetParameterValues, and each becomes one
                    // pair.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQAcquiringBank });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQMerchantId });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQStoreId });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPinPadId });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQIndustry });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQCountryOrCurrencyType });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQZipCode });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQTimeZoneDifferenceFromGMT });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQTransactionCode });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPinPadSerialNumber });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPOSTransactionNumber });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQAccountDataSource });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQMagSwipeInfo });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPINLength });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPINEncriptedBlock });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPINKeySetIdentifier });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPINDeviceId });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQPINEncriptionCounter });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.AuthorizationREQTransactionAmount });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.EMVStatus:
                    list = new List<ValueParameter>();
           
                    // Every status flag in this list is requested on each EMVStatus message and
                    // passed on as its own pair, in the order listed.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESStatus });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESCurrentPacketNbr });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESPacketType });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESTransactionCode });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF1ChipCard });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF2EMVStarted });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF3EMVCompleted });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF4LanguageSelected });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF5AppSelected });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF6AppConfirmed });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF7RewardReqReceived });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF8PaymentTypeReceived });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF9AmountConfirmed });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF10LastPinTry });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF11OfflinePinEntered });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF12AccountTypeSelected });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF13AuthReqSent });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF14AuthResReceived });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF15ConfirmationResSent });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF16TransactionCancelled });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF17CardCannotRead });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF18CardOrAppBlocked });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF19ErrorDetected });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF20PrematureCardRemoval });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF21CardNotSupported });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF22MACVerification });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF23PostConfirmStartToWait });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF24SignatureRequest });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF25TransactionPreparationSent });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF26EMVFlowSuspended });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF27OnlinePinRequested });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF28CurrentEMVStep });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF29Reserved });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF30Reserved });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF31EMVCashback });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF32ContactlessStaus });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVStatusRESF33ContactlessError });
                    GetParameterValues(list);
                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.EMVTransactionPreparationResponse:
                    list = new List<ValueParameter>();
                    // The three header fields are read first and placed first in the pair list,
                    // ahead of the tag pairs.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVTransactionPreparationResponseRESStatus });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVTransactionPreparationResponseRESCurrentPacketNbr });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVTransactionPreparationResponseRESPacketType });
                    GetParameterValues(list);

                    // Tags are read after the fields. GetTagParameterValues keeps pulling tags for
                    // this message until the SDK reports a length of zero or less.
                    tagList = new List<Tag>();
                    GetTagParameterValues((MESSAGE_ID)CommandId.EMVTransactionPreparationResponse, tagList);

                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }

                    // emvTags starts null, and += on a null string treats it as empty, so the
                    // result is the canonical forms of the IsEmv tags joined in order. If no tag
                    // is EMV, the "EMVTags" pair carries null. Every tag, EMV or not, also gets
                    // its own TagId/Value pair before that entry.
                    emvTags = null;
                    foreach (Tag tag in tagList)
                    {
                        outList.Add(new KeyValuePair<string, string>(tag.TagId, tag.Value));
                        if (tag.IsEmv)
                        {
                            emvTags += tag.ToString(Tag.Format.Canonical);
                        }
                    }
                    outList.Add(new KeyValuePair<string, string>("EMVTags", emvTags));

                    // The tag list is also passed as the third argument, so the client can use the
                    // Tag objects and not only their string pairs.
                    _clientCallback((CommandId)msgId, outList, tagList, false);
                    break;

                case CommandId.EMVAuthorizationRequest:
                    list = new List<ValueParameter>();
                    // Same layout as the preparation response: three header fields, then one pair
                    // per tag, then the joined "EMVTags" pair.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVAuthorizationRequestREQStatus });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVAuthorizationRequestREQCurrentPacketNbr });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVAuthorizationRequestREQPacketType });
                    GetParameterValues(list);

                    tagList = new List<Tag>();
                    GetTagParameterValues((MESSAGE_ID)CommandId.EMVAuthorizationRequest, tagList);

                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }

                    emvTags = null;
                    foreach (Tag tag in tagList)
                    {
                        outList.Add(new KeyValuePair<string, string>(tag.TagId, tag.Value));
                        if (tag.IsEmv)
                        {
                            emvTags += tag.ToString(Tag.Format.Canonical);
                        }
                    }
                    outList.Add(new KeyValuePair<string, string>("EMVTags", emvTags));

                    _clientCallback((CommandId)msgId, outList, tagList, false);
                    break;

                case CommandId.EMVAuthorizationResponse:
                    // outList is still null in this case, so the client receives null for both the
                    // pair list and the tag list.
                    _clientCallback((CommandId)msgId, outList, null, false);
                    break;

                case CommandId.EMVAuthorizationConfirmation:
                    list = new List<ValueParameter>();
                    // Same three-field header, tag drain and "EMVTags" joining as the two EMV
                    // cases above.
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVAuthorizationConfirmationRESStatus });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVAuthorizationConfirmationRESCurrentPacketNbr });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVAuthorizationConfirmationRESPacketType });
                    GetParameterValues(list);

                    tagList = new List<Tag>();
                    GetTagParameterValues((MESSAGE_ID)CommandId.EMVAuthorizationConfirmation, tagList);

                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }

                    emvTags = null;
                    foreach (Tag tag in tagList)
                    {
                        outList.Add(new KeyValuePair<string, string>(tag.TagId, tag.Value));
                        if (tag.IsEmv)
                        {
                            emvTags += tag.ToString(Tag.Format.Canonical);
                        }
                    }
                    outList.Add(new KeyValuePair<string, string>("EMVTags", emvTags));

                    _clientCallback((CommandId)msgId, outList, tagList, false);
                    break;

                // Nothing is forwarded; the client gets no callback for this message id.
                case CommandId.EMVTerminate:
                    break;

                case CommandId.EMVTerminalCapabilities:
                    list = new List<ValueParameter>();
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVTerminalCapabilitiesREQStatus });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVTerminalCapabilitiesREQCurrentPacketNbr });
                    list.Add(new ValueParameter() { ParameterId = ParameterId.EMVTerminalCapabilitiesREQPacketType });
                    GetParameterValues(list);

                    // Tags are read and passed as the tag list, but unlike the other EMV cases
                    // they are not added as pairs, and no "EMVTags" entry is built.
                    tagList = new List<Tag>();
                    GetTagParameterValues((MESSAGE_ID)CommandId.EMVTerminalCapabilities, tagList);

                    outList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        ValueParameter param = list[i];
                        outList.Add(new KeyValuePair<string, string>(param.ParameterId.ToString(), param.Value));
                    }

                    _clientCallback((CommandId)msgId, outList, tagList, false);
                    break;

                // Any other id, including values with no named CommandId member, is forwarded with
                // an empty pair list.
                default:
                    _clientCallback((CommandId)msgId, new List<KeyValuePair<string, string>>(), null, false);
                    break;
            }
        }

        /// <summary>
        /// Log and RBA messages to the client.
        /// </summary>
        /// <param name="msg"></param>
        internal void logHandler(string msg)
        {
            // Messages are dropped when no log callback was given. The last character of each SDK
            // message is removed before forwarding; an empty message would make Substring throw
            // ArgumentOutOfRangeException because the requested length would be -1.
            if (_clientLogCallback != null)
            {
                _clientLogCallback(msg.Substring(0, msg.Length - 1));
            }
        }

        #endregion


        #region Destructor

        /// <summary>
        /// A public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) does the work, and SuppressFinalize stops the finalizer from calling
            // Dispose(false) again for this instance.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of the objects in this class
        /// </summary>
        /// <param name="disposing">A Boolean flag used to determine whether Dispose() is  being called by the caller or via the garbage collector run time (if the objects have not been cleaned up)</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so RBA_API.Shutdown runs once per instance.
            if (_disposed)
                return;

            // No managed objects are held, so both the Dispose path and the finalizer path fall
            // through to RBA_API.Shutdown of the SDK initialized in the constructor.
            if (disposing)
            {
                // Dispose of any managed objects
            }
            // Clean up unmanaged resources

            // Shutdown the SDK.
            RBA_SDK.RBA_API.Shutdown();

            _disposed = true;
        }

        /// <summary>
        /// This destructor will run only if the Dispose method does not get called. 
        /// It gives your base class the opportunity to finalize. 
        /// Do not provide destructors in types derived from this class. 
        /// </summary>
        ~Ingenico()
        {
            // The finalizer passes false, which skips only the empty managed block; the SDK
            // shutdown still runs.
            Dispose(false);
        }

        #endregion


        #region Initial actions

        /// <summary>
        /// Get an environment version of different software that this implementation works with.
        /// </summary>
        /// <returns>Empty dictionary if it didn't get Ingenico version.</returns>
        private Dictionary<string, EnvironmentVersion> GetEnvironment()
        {
            // Builds four entries: the SDK version string under "RBA_SDK", the assembly versions
            // of the SDK and of this assembly under their assembly names, and the device RBA
            // version under "RBA". Only the last entry talks to the device. Dictionary.Add rejects
            // duplicate keys, so the two assembly names must differ from each other and from both
            // fixed keys.
            Dictionary<String, EnvironmentVersion> environment = new Dictionary<String, EnvironmentVersion>();

            // RBA DLL version
            string version = RBA_SDK.RBA_API.GetVersion();
            environment.Add("RBA_SDK", new EnvironmentVersion() { Version = version });

            // RBA SDK assembly version
            Assembly executingAssembly = Assembly.GetAssembly(typeof(RBA_SDK.RBA_API));
            AssemblyName executingAssemblyName = new AssemblyName(executingAssembly.FullName);
            environment.Add(
                executingAssemblyName.Name,
                new EnvironmentVersion()
                {
                    Version = executingAssemblyName.Version.ToString(3),
                    FileVersion = FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileVersion
                }
            );

            // Ingenico (this) version
            executingAssembly = Assembly.GetExecutingAssembly();
            executingAssemblyName = new AssemblyName(executingAssembly.FullName);
            environment.Add(
                executingAssemblyName.Name,
                new EnvironmentVersion()
                {
                    Version = executingAssemblyName.Version.ToString(3),
                    FileVersion = FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileVersion
                }
            );

            // RBA Version
            List<CommandId> commandIdList = new List<CommandId>();
            // A single command gives index 0 as the only key in the request and response
            // dictionaries that Execute matches by position.
            commandIdList.Add(CommandId.ApplicationId);

            Dictionary<int, List<ValueParameter>> requestsIn = new Dictionary<int, List<ValueParameter>>();
            // An empty request list means Execute sets no parameters before processing
            // ApplicationId.
            requestsIn.Add(0, new List<ValueParameter>());

            Dictionary<int, List<ValueParameter>> responsesOut = new Dictionary<int, List<ValueParameter>>();
            List<ValueParameter> response = new List<ValueParameter>();
            // The order matters: the version is read below as element 1, so ApplicationVersion
            // must stay second after ApplicationName.
            response.Add(new ValueParameter() { ParameterId = ParameterId.ApplicationIdRESApplicationName });
            response.Add(new ValueParameter() { ParameterId = ParameterId.ApplicationIdRESApplicationVersion });
            responsesOut.Add(0, response);

            this.Execute(commandIdList, requestsIn, null, responsesOut);

            // responsesOut[0][1] is the ApplicationVersion value that Execute wrote into the
            // ValueParameter object supplied above.
            environment.Add(
                "RBA",
                new EnvironmentVersion()
                {
                    Version = responsesOut[0][1].Value
                }
            );
            return environment;
        }

        /// <summary>
        /// Get an environment version of the characteristics.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetCaracteristics()
        {
            // Sends one UnitData command and turns each response field into a dictionary entry.
            // The serial number may then be extended by SetSerialNumber.
            Dictionary<string, string> identity = new Dictionary<string, string>();

            List<CommandId> commandIdList = new List<CommandId>();
            commandIdList.Add(CommandId.UnitData);

            Dictionary<int, List<ValueParameter>> requestsIn = new Dictionary<int, List<ValueParameter>>();
            requestsIn.Add(0, new List<ValueParameter>());

            Dictionary<int, List<ValueParameter>> responsesOut = new Dictionary<int, List<ValueParameter>>();
            List<ValueParameter> response = new List<ValueParameter>();
            // Each ParameterId name below becomes a key after the "RES" marker is stripped, and
            // GetCapabilities and SetSerialNumber look entries up by those exact keys.
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESManufacturer });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESDevice });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESUnitSerialNumber });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESManufacturerSerialNumber });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESRAMSize });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESFlashSize });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESDigitizerVersion });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESSecurityModuleVersion });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESOSVersion });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESApplicationVersion });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESEFTLVersion });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESEFTPVersion });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESMobDevBatteryLevel });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESMobDevBatteryChargeStatus });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESEMVKernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESEMVEngineKernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessDiscoverKernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessExpressPayV2KernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessExpressPayV3KernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessPaypassV3KernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessPaypassV3AppType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessVisaPaywaveKernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessInteracKernelType });
            response.Add(new ValueParameter() { ParameterId = ParameterId.UnitDataRESContactlessInterfaceIsSupported });

            responsesOut.Add(0, response);

            this.Execute(commandIdList, requestsIn, null, responsesOut);

            // The key is the text after the first "RES": UnitDataRESDevice becomes "Device" and
            // UnitDataRESMobDevBatteryLevel becomes "MobDevBatteryLevel". Every name in this list
            // contains "RES", so the cut always falls just after it.
            foreach (ValueParameter param in responsesOut[0])
            {
                string name = param.ParameterId.ToString();
                int nameIDx = name.IndexOf("RES") + 3;
                identity.Add(name.Substring(nameIDx), param.Value);
            }
            // Runs after all keys exist, because it reads "ManufacturerSerialNumber" and "Device"
            // and may rewrite the serial in place.
            SetSerialNumber(identity);
            return identity;
        }

        /// <summary>
        /// Add date to the SN number! :) 
        /// </summary>
        private void SetSerialNumber(Dictionary<string, string> caracteristics)
        {
            // Prefixes a short manufacturer serial with a code built from the device's manufacture
            // date and its model family, and writes the result back into the dictionary.
            string device = null;
            // Only serials under 15 characters are extended. Longer ones, and devices whose name
            // does not start with "iSC" or "iPP", are left unchanged. The Device value needs at
            // least three characters, or Substring throws.
            if (caracteristics["ManufacturerSerialNumber"].Length < 15)
            {
                switch (caracteristics["Device"].Substring(0, 3))
                {
                    case "iSC":
                        device = "SC";
                        break;
                    case "iPP":
                        device = "PP";
                        break;
                    default:
                        return;
                }

                // One HealthStat command with request type "0"; only the manufacture date is read
                // from its response.
                List<CommandId> commandIdList = new List<CommandId>();
                commandIdList.Add(CommandId.HealthStat);

                Dictionary<int, List<ValueParameter>> requestsIn = new Dictionary<int, List<ValueParameter>>();
                List<ValueParameter> request0 = new List<ValueParameter>();
                request0.Add(new ValueParameter() { ParameterId = ParameterId.HealthStatREQRequestType, Value = "0" });
                requestsIn.Add(0, request0);

                Dictionary<int, List<ValueParameter>> responsesOut = new Dictionary<int, List<ValueParameter>>();
                List<ValueParameter> response0 = new List<ValueParameter>();
                response0.Add(new ValueParameter() { ParameterId = ParameterId.HealthStatRESManufactureDate });
                responsesOut.Add(0, response0);

                this.Execute(commandIdList, requestsIn, null, responsesOut);

                // DateTime.Parse uses the current culture. The prefix is the last two digits of a
                // four-digit year, then the day of the year padded to three digits, then SC or PP.
                // Day 7 gives "007", so a serial S becomes "YY007SC" followed by S.
                DateTime dateString = DateTime.Parse(responsesOut[0][0].Value);
                device = dateString.Year.ToString().Substring(2, 2) + dateString.DayOfYear.ToString("D3") + device;
                caracteristics["ManufacturerSerialNumber"] = device + caracteristics["ManufacturerSerialNumber"];
            }
        }

        /// <summary>
        /// Get the capabilities of the device.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetCapabilities()
        {
            // Values are the strings "True" or "False", except Signature, which is "?" for devices
            // outside the two known families. A missing key in Caracteristics makes the indexer
            // throw KeyNotFoundException.
            Dictionary<string, string> capabilities = new Dictionary<string, string>();

            // Only the exact value "N/A" marks the device as not mobile; any other battery value,
            // including an empty one, counts as mobile.
            if (Caracteristics["MobDevBatteryLevel"].Equals("N/A"))
            {
                capabilities.Add("IsMobile", false.ToString());
            }
            else
            {
                capabilities.Add("IsMobile", true.ToString());
            }

            // The first three characters of the Device value select the family, as in
            // SetSerialNumber; "iSC" reports signature support and "iPP" does not.
            switch (Caracteristics["Device"].Substring(0, 3))
            {
                case "iSC":
                    capabilities.Add("Signature", true.ToString());
                    break;
                case "iPP":
                    capabilities.Add("Signature", false.ToString());
                    break;
                default:
                    capabilities.Add("Signature", "?");
                    break;
            }

            // Card swipe is reported as supported for every device without any check.
            capabilities.Add("MSR", true.ToString());

            // EMV is reported off only for the exact kernel value "0000".
            if (Caracteristics["EMVKernelType"].Equals("0000"))
            {
                capabilities.Add("EMV", false.ToString());
            }
            else
            {
                capabilities.Add("EMV", true.ToString());
            }

            // The per-brand contactless keys exist only when the interface value is exactly "YES".
            // Otherwise the dictionary has just Contactless set to "False", so callers must check
            // for those keys before reading them.
            if (Caracteristics["ContactlessInterfaceIsSupported"].Equals("YES"))
            {
                capabilities.Add("Contactless", true.ToString());

                // Either ExpressPay kernel that is not "NONE" is enough to report this brand.
                if (!Caracteristics["ContactlessExpressPayV3KernelType"].Equals("NONE") ||
                    !Caracteristics["ContactlessExpressPayV2KernelType"].Equals("NONE"))
                {
                    capabilities.Add("ContactlessAmericanExpress", true.ToString());
                }
                else
                {
                    capabilities.Add("ContactlessAmericanExpress", false.ToString());
                }

                if (!Caracteristics["ContactlessDiscoverKernelType"].Equals("NONE"))
                {
                    capabilities.Add("ContactlessDiscover", true.ToString());
                }
                else
                {
                    capabilities.Add("ContactlessDiscover", false.ToString());
                }

                if (!Caracteristics["ContactlessInteracKernelType"].Equals("NONE"))
                {
                    capabilities.Add("ContactlessInterac", true.ToString());
                }
                else
                {
                    capabilities.Add("ContactlessInterac", false.ToString());
                }

                // A PayPass kernel or a PayPass app type that is not "NONE" is enough to report
                // this brand.
                if (!Caracteristics["ContactlessPaypassV3KernelType"].Equals("NONE") ||
                    !Caracteristics["ContactlessPaypassV3AppType"].Equals("NONE"))
                {
                    capabilities.Add("ContactlessMasterCard", true.ToString());
                }
                else
                {
                    capabilities.Add("ContactlessMasterCard", false.ToString());
                }

                if (!Caracteristics["ContactlessVisaPaywaveKernelType"].Equals("NONE"))
                {
                    capabilities.Add("ContactlessVisa", true.ToString());
                }
                else
                {
                    capabilities.Add("ContactlessVisa", false.ToString());
                }
            }
            else
            {
                capabilities.Add("Contactless", false.ToString());
            }

            return capabilities;
        }

        #endregion


        #region Settings

        /// <summary>
        /// Configure the device
        /// </summary>
        /// <param name="config">The configuration of parameter's list to send</param>
        public void Configure(DeviceConfiguration config)
        {
            // Only parameters that carry values are written, as returned by
            // GetDfsParametersWithValues.
            List<DFSParameter> list = config.GetDfsParametersWithValues();
            Configure(list);
        }

        /// <summary>
        /// Configuration of DFS parameters
        /// </summary>
        /// <param name="listConfig"></param>
        public void Configure(List<DFSParameter> listConfig)
        {
            // The cast selects the private IEnumerable overload. Passing the List itself would
            // resolve to this same method and recurse without end.
            Configure((IEnumerable<DFSParameter>)listConfig);
        }

        /// <summary>
        /// Configure the device
        /// </summary>
        /// <param name="dfsParameters">The configuration of parameter's list to send</param>
        private void Configure(IEnumerable<DFSParameter> dfsParameters)
        {
            // The first parameter's group, index and value go through SetParam and every later one
            // through AddParam, always in group, index, value order. A list of n parameters makes
            // 3 SetParam calls and 3(n-1) AddParam calls.
            ERROR_ID retVal;
            bool firstParam = true;
            foreach (DFSParameter param in dfsParameters)
            {
                if (firstParam)
                {
                    firstParam = false;
                    
                    if ((retVal = RBA_SDK.RBA_API.SetParam(PARAMETER_ID.DFS_DATA_GROUP, param.Group)) != ERROR_ID.SUCCESS)
                        throw new ApplicationException(string.Format("SetParam call failed (RBA_SDK.DLL) - [{0}]", retVal));

                    if ((retVal = RBA_SDK.RBA_API.SetParam(PARAMETER_ID.DFS_DATA_INDEX, param.Index)) != ERROR_ID.SUCCESS)
                        throw new ApplicationException(string.Format("SetParam call failed (RBA_SDK.DLL) - [{0}]", retVal));

                    if ((retVal = RBA_SDK.RBA_API.SetParam(PARAMETER_ID.DFS_DATA_VALUE, param.Value)) != ERROR_ID.SUCCESS)
                        throw new ApplicationException(string.Format("SetParam call failed (RBA_SDK.DLL) - [{0}]", retVal));
                }
                else
                {
                    if ((retVal = RBA_SDK.RBA_API.AddParam(PARAMETER_ID.DFS_DATA_GROUP, param.Group)) != ERROR_ID.SUCCESS)
                        throw new ApplicationException(string.Format("AddParam call failed (RBA_SDK.DLL) - [{0}]", retVal));

                    if ((retVal = RBA_SDK.RBA_API.AddParam(PARAMETER_ID.DFS_DATA_INDEX, param.Index)) != ERROR_ID.SUCCESS)
                        throw new ApplicationException(string.Format("AddParam call failed (RBA_SDK.DLL) - [{0}]", retVal));

                    if ((retVal = RBA_SDK.RBA_API.AddParam(PARAMETER_ID.DFS_DATA_VALUE, param.Value)) != ERROR_ID.SUCCESS)
                        throw new ApplicationException(string.Format("AddParam call failed (RBA_SDK.DLL) - [{0}]", retVal));
                }
            }

            // The write is processed even for an empty list, in which case no DFS parameter was
            // set by this call.
            if ((retVal = RBA_SDK.RBA_API.ProcessMessage((MESSAGE_ID)CommandId.ConfigurationWrite)) != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("ProcessMessage call failed (RBA_SDK.DLL) - [{0}]", retVal));

            // Only SDK call failures throw. A device status that reports a failed update is passed
            // to the client and does not raise an exception.
            string status = RBA_SDK.RBA_API.GetParam(PARAMETER_ID.DFS_UPDATE_STATUS, out retVal);
            if (retVal != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("GetParam call failed (RBA_SDK.DLL) - [{0}]", retVal));

            List<KeyValuePair<string, string>> otherResults = new List<KeyValuePair<string, string>>();
            otherResults.Add(new KeyValuePair<string, string>("Response Status", status));
            // Status "2" means success, and "1", "3", "4", "5" and "9" each get a fixed
            // description. Any other code, including null, is described as "UNKNOWN".
            switch (status)
            {
                case "1":
                    otherResults.Add(new KeyValuePair<string, string>("Response Status Description", "Failed, unknown error"));
                    break;
                case "2":
                    otherResults.Add(new KeyValuePair<string, string>("Response Status Description", "Successful"));
                    break;
                case "3":
                    otherResults.Add(new KeyValuePair<string, string>("Response Status Description", "Error, one or more of parameters has invalid ID"));
                    break;
                case "4":
                    otherResults.Add(new KeyValuePair<string, string>("Response Status Description", "Error, one or more of parameters was not updated"));
                    break;
                case "5":
                    otherResults.Add(new KeyValuePair<string, string>("Response Status Description", "Message rejected, wrong message format"));
                    break;
                case "9":
                    otherResults.Add(new KeyValuePair<string, string>("Response Status Description", "Message rejected, cannot be executed"));
                    break;
                default:
                    otherResults.Add(new KeyValuePair<string, string>("Response Status Description", "UNKNOWN"));
                    break;
            }

            // The result goes to the client callback, not to the caller, with the raw status and
            // its description as two pairs.
            _clientCallback(CommandId.ConfigurationWrite, otherResults, null, false);
        }

        /// <summary>
        /// Get configuration values
        /// </summary>
        /// <param name="config">A configuration object that holds the result of the request.</param>
        public void GetConfiguration(DeviceConfiguration config)
        {
            // The DFS list comes from the same configuration object that later receives the
            // values, in that list's order.
            List<DFSParameter> list = config.GetDfsParameters();
            GetConfiguration(config, list);
        }

        /// <summary>
        /// Get configuration values
        /// </summary>
        /// <param name="config">A configuration object that holds the result of the request.</param>
        /// <param name="dfsParameters"></param>
        private void GetConfiguration(DeviceConfiguration config, List<DFSParameter> dfsParameters)
        {
            List<CommandId> commandIdList = new List<CommandId>();
            commandIdList.Add(CommandId.ConfigurationRead);

            Dictionary<int, List<ValueParameter>> requestsIn = new Dictionary<int, List<ValueParameter>>();
            List<ValueParameter> request0 = new List<ValueParameter>();
            // Each DFS parameter adds one group/index pair to the single ConfigurationRead
            // request, so n parameters give 2n request entries.
            foreach (DFSParameter parameter in dfsParameters)
            {
                DFSParameter param = parameter;
                request0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadREQGroupNumber, Value = param.Group });
                request0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadREQIndexNumber, Value = param.Index });
            }
            requestsIn.Add(0, request0);

            Dictionary<int, List<ValueParameter>> responsesOut = new Dictionary<int, List<ValueParameter>>();
            List<ValueParameter> response0 = new List<ValueParameter>();
            // The response list holds the status, then a group, index and data triple for each
            // parameter, giving 1 + 3n entries filled by Execute.
            response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESStatus });
            foreach (DFSParameter parameter in dfsParameters)
            {
                DFSParameter param = parameter;
                response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESGroupNumber });
                response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESIndexNumber });
                response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESData });
            }
            responsesOut.Add(0, response0);

            this.Execute(commandIdList, requestsIn, null, responsesOut);

            int index = 0;
            // Group and index entries are skipped, as is the status entry, which matches no case.
            // Each data entry goes to the next configuration property, so the nth parameter's data
            // lands in config.Properties[n-1] through its Setter delegate, called with config and
            // the string value. Properties must hold at least n entries in the same order as the
            // DFS list.
            foreach (ValueParameter param in responsesOut[0])
            {
                switch (param.ParameterId)
                {
                    case ParameterId.ConfigurationReadRESGroupNumber:
                        break;
                    case ParameterId.ConfigurationReadRESIndexNumber:
                        break;
                    case ParameterId.ConfigurationReadRESData:
                        config.Properties[index++].Setter.DynamicInvoke(config, param.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Get one configuration valurs
        /// </summary>
        public List<ValueParameter> GetConfiguration(string dfsGroup, string dfsIndex)
        {
            // Reads one group/index pair and returns the four response entries as filled by
            // Execute: status, group, index and data.
            List<CommandId> commandIdList = new List<CommandId>();
            commandIdList.Add(CommandId.ConfigurationRead);

            Dictionary<int, List<ValueParameter>> requestsIn = new Dictionary<int, List<ValueParameter>>();
            List<ValueParameter> request0 = new List<ValueParameter>();

            request0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadREQGroupNumber, Value = dfsGroup });
            request0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadREQIndexNumber, Value = dfsIndex });
            requestsIn.Add(0, request0);

            Dictionary<int, List<ValueParameter>> responsesOut = new Dictionary<int, List<ValueParameter>>();
            List<ValueParameter> response0 = new List<ValueParameter>();
            response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESStatus });
            response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESGroupNumber });
            response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESIndexNumber });
            response0.Add(new ValueParameter() { ParameterId = ParameterId.ConfigurationReadRESData });
            responsesOut.Add(0, response0);

            this.Execute(commandIdList, requestsIn, null, responsesOut);

            return responsesOut[0];
        }

        #endregion


        #region Setter and getter

        /// <summary>
        /// Execute a list of custom commands.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="subCommand"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public string Execute(string command, string subCommand, List<String> parameters)
        {
            // Builds the raw request from the command, an optional ".sub." part and the
            // parameters, then sends it as a custom message and returns the device's raw response
            // text. For example, "X", "Y" and ["a", "<FS>", "b"] give "X.Y.a", then the FS
            // character, then "b".
            RBA_SDK.ERROR_ID retVal;
            // A null subCommand adds nothing, while any other value is wrapped in dots on both
            // sides, so "X" with "Y" becomes "X.Y.".
            string rawRequest = command + (subCommand == null ? "" : ("." + subCommand + "."));
            foreach (String parameter in parameters)
            {
                // Only an exact, case-sensitive "<FS>" or "<GS>" is replaced by its control
                // character; every other string is appended unchanged.
                if (parameter.Equals("<FS>"))
                {
                    rawRequest += FS;
                }
                else if (parameter.Equals("<GS>"))
                {
                    rawRequest += GS;
                }
                else
                {
                    rawRequest += parameter;
                }
            }

            retVal = RBA_SDK.RBA_API.SendCustomMessage(rawRequest, true);

            if (retVal != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("SendCustomMessage call failed (RBA_SDK.DLL) - [{0}]", retVal));

            // The response is read only after a successful send, from RAW_PINPAD_RESPONSE_DATA.
            string raw = RBA_SDK.RBA_API.GetParam(PARAMETER_ID.RAW_PINPAD_RESPONSE_DATA, out retVal);

            if (retVal != ERROR_ID.SUCCESS)
                throw new ApplicationException(string.Format("Get parameter RAW_PINPAD_RESPONSE_DATA call failed (RBA_SDK.DLL) - [{0}]", retVal));

            return raw;
        }

        /// <summary>
        /// Execute a list of requests to the device for standard messages.
        /// </summary>
        /// <param name="commandIdList">The list of IDs to use for the requests.</param>
        /// <param name="requestsIn">A dictionary of lists.  It allows multiple request types in.</param>
        /// <param name="responsesOut">A dictionary of lists.  The parameters order in a list must be the same as the requestsIn.</param>
        public void Execute(
            List<CommandId> commandIdList, 
            Dictionary<int, List<ValueParameter>> requestsIn,
            Dictionary<int, List<Tag>> tagRequestsIn, 
            Dictionary<int, List<ValueParameter>> responsesOut,
            Dictionary<int, List<Tag>> tagResponsesOut = null
        )
        {
            // Commands are matched to dictionary entries by their position in commandIdList, so
            // key 0 belongs to the first command. For each command, request values and tags are
            // set, the message is processed, and response values and tags are read back before the
            // next command starts.
            ERROR_ID retVal;

            List<ValueParameter> valueParams;
            int commandIndex = 0;
            foreach (CommandId commandId in commandIdList)
            {
                // The first request value goes through SetParam and each later one through
                // AddParam. A command with no entry, or with an empty list, sets nothing.
                if (requestsIn.TryGetValue(commandIndex, out valueParams))
                {
                    bool firstParam = true;
                    foreach (ValueParameter param in valueParams)
                    {
                        if (firstParam)
                        {
                            firstParam = false;

                            if ((retVal = RBA_SDK.RBA_API.SetParam(param.ParameterId, param.Value)) != ERROR_ID.SUCCESS)
                                throw new ApplicationException(string.Format("SetParam call failed (RBA_SDK.DLL) - [{0}]", retVal));
                        }
                        else
                        {
                            if ((retVal = RBA_SDK.RBA_API.AddParam(param.ParameterId, param.Value)) != ERROR_ID.SUCCESS)
                                throw new ApplicationException(string.Format("AddParam call failed (RBA_SDK.DLL) - [{0}]", retVal));
                        }
                    }
                }

                List<Tag> tags;
                // tagRequestsIn may be null. Tags follow the same first-Set, then-Add order as the
                // value parameters.
                if ((tagRequestsIn != null) && (tagRequestsIn.TryGetValue(commandIndex, out tags)))
                {
                    bool firstParam = true;
                    foreach (Tag tag in tags)
                    {
                        if (firstParam)
                        {
                            firstParam = false;

                            if ((retVal = RBA_SDK.RBA_API.SetTagParam(tag.TagId, tag.Value)) != ERROR_ID.SUCCESS)
                                throw new ApplicationException(string.Format("SetTagParam call failed (RBA_SDK.DLL) - [{0}]", retVal));
                        }
                        else
                        {
                            if ((retVal = RBA_SDK.RBA_API.AddTagParam(tag.TagId, tag.Value)) != ERROR_ID.SUCCESS)
                                throw new ApplicationException(string.Format("AddTagParam call failed (RBA_SDK.DLL) - [{0}]", retVal));
                        }
                    }
                }
                
                // A command equal to OPERATION_SUCCESSFUL is not processed, so the response reads
                // below run against the SDK's current parameters without sending a message.
                if (commandId != (CommandId)MESSAGE_ID.OPERATION_SUCCESSFUL)
                {
                    if ((retVal = RBA_SDK.RBA_API.ProcessMessage((MESSAGE_ID)commandId)) != ERROR_ID.SUCCESS)
                        throw new ApplicationException(string.Format("ProcessMessage call failed (RBA_SDK.DLL) - [{0}]", retVal));
                }

                // Values are written into the ValueParameter objects the caller supplied, which is
                // how GetEnvironment and the other callers read results after this returns.
                if (responsesOut != null)
                {
                    List<ValueParameter> results = null;
                    if (responsesOut.TryGetValue(commandIndex, out results))
                    {

                        for (int i = 0; i < results.Count; i++)
                        {
                            ValueParameter param = results[i];
                            param.Value = RBA_SDK.RBA_API.GetParam(param.ParameterId, out retVal);
                            
                            // A GetParam code of -152 is accepted like SUCCESS, and the returned
                            // value is stored either way.
                            if (retVal != ERROR_ID.SUCCESS && (int)retVal != -152)
                                throw new ApplicationException(string.Format("GetParam call failed (RBA_SDK.DLL) - [{0}]", retVal));
                        }
                    }
                }

                // Tags are drained for this message until the SDK reports a length of zero or
                // less, and each one is appended to the caller's list as a new Tag.
                if (tagResponsesOut != null)
                {
                    List<Tag> tagResults;
                    if (tagResponsesOut.TryGetValue(commandIndex, out tagResults))
                    {
                        for (int length = RBA_SDK.RBA_API.GetTagParamLen((MESSAGE_ID)commandId);
                             length > 0;
                             length = RBA_SDK.RBA_API.GetTagParamLen((MESSAGE_ID)commandId)
                        )
                        {
                            byte[] value = new byte[length];
                            int readTag = RBA_SDK.RBA_API.GetTagParam((MESSAGE_ID)commandId, out value);
                            Tag tag = new Tag(readTag, value);
                            tagResults.Add(tag);
                        }
                    }
                }

                // The index advances once per command, whether or not that command had any
                // dictionary entries.
                commandIndex++;
            }
        }

        /// <summary>
        /// Get paramater values
        /// </summary>
        /// <param name="parameters">A list of parameter names to query.</param>
        public void GetParameterValues(List<ValueParameter> parameters)
        {
            // Fills each entry's Value in place with GetParam, in list order. Like Execute, it
            // accepts code -152 as well as SUCCESS, and any other code throws before the remaining
            // entries are read.
            ERROR_ID retVal;
            string value = null;

            foreach (ValueParameter param in parameters)
            {
                value = RBA_SDK.RBA_API.GetParam(param.ParameterId, out retVal);
                
                if (retVal != ERROR_ID.SUCCESS && (int)retVal != -152)
                    throw new ApplicationException(string.Format("GetParam call failed (RBA_SDK.DLL) - [{0}]", retVal));

                param.Value = value;
            }
        }

        /// <summary>
        /// Appends one Tag per read to msgTags, repeating until GetTagParamLen reports a length of
        /// zero or less for the message. Existing entries in msgTags are kept.
        /// </summary>
        public void GetTagParameterValues(MESSAGE_ID messageId, List<Tag> msgTags)
        {
            for (int length = RBA_SDK.RBA_API.GetTagParamLen(messageId);
                 length > 0;
                 length = RBA_SDK.RBA_API.GetTagParamLen(messageId)
            )
            {
                byte[] value = new byte[length];
                int readTag = RBA_SDK.RBA_API.GetTagParam(messageId, out value);
                Tag tag = new Tag(readTag, value);
                msgTags.Add(tag);
            }
        }

        #endregion
    }
}
