/*
 * Maps the host's device calls onto a queued terminal command manager. Connect builds serial, USB
 * or Ethernet settings, opens the link and greets the pad; disconnect, reset, reboot and
 * configuration then act on that same manager. Every sale overload flattens its settings into one
 * internal configuration, and a Transaction built over the manager runs it until Go returns. Form
 * calls drive a separate form process instead. URLs, proxy and debug flag from the update and
 * initialize calls are copied into each sale's context, while the log callback feeds the manager
 * and the form process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using RaldaRio;
using RaldaRio.Commands;
using NorlaZa;
using TalroRia;

namespace IngenicoFenviLin
{
    /// <summary>
    /// Adapts the terminal command layer to ITaldeToDevice. One instance holds at most one
    /// connection (_commands), one running sale (_transaction) and one open form session
    /// (_formProcess). Sales and form sessions exclude each other.
    /// </summary>
    public partial class FenviLin : ITaldeToDevice
    {
        /// <summary>
        /// Static, so the URLs are shared by every FenviLin instance; the last non-blank value
        /// set wins.
        /// </summary>
        internal static string _statsURL;
        /// <summary>
        /// Same sharing rule as _statsURL. Both are read only when a sale starts, so a change
        /// reaches the next sale, not one already running.
        /// </summary>
        internal static string _transURL;
        /// <summary>
        /// Null until DeviceConnect, and set back to null by DeviceDisconnect and Reboot. Sales,
        /// form processes and configuration all use whatever manager is held here at the moment
        /// they are called.
        /// </summary>
        internal CommandManager _commands = null;
        /// <summary>
        /// Set only by DeviceUpdateURLs and passed as IsDebug into each sale's context.
        /// </summary>
        private bool _debug = false;
        private Transaction _transaction = null;
        /// <summary>
        /// The logging lambda given to the command manager reads this field when it runs. Replacing
        /// it through DeviceInitialize therefore also redirects an existing connection's later
        /// messages.
        /// </summary>
        private Action<string> _clientLogCallback = null;
        private GalvaTix.FormProcess _formProcess = null;
        /// <summary>
        /// Both proxy fields are overwritten on every update or initialize call, even with null or
        /// false. The URLs differ: they keep their old value when the new one is blank.
        /// </summary>
        private IWebProxy _webProxy = null;
        private bool _usePreconfiguredWebProxy = false;

        #region ITaldeToDevice

        /// <summary>
        /// Blank or whitespace URLs leave the shared values as they were. For example, (true, "",
        /// url2) turns debug on and replaces only the transaction URL.
        /// </summary>
        public void DeviceUpdateURLs(bool debug, string statsURL, string transURL, bool usePreconfiguredWebProxy = false, IWebProxy webProxy = null)
        {
            _debug = debug;
            if (!string.IsNullOrWhiteSpace(statsURL)) _statsURL = statsURL;
            if (!string.IsNullOrWhiteSpace(transURL)) _transURL = transURL;
            _usePreconfiguredWebProxy = usePreconfiguredWebProxy;
            _webProxy = webProxy;
        }

        /// <summary>
        /// Unlike DeviceUpdateURLs, this leaves _debug alone but stores the log callback. The data
        /// lists go to Transaction.Initialize, a call on the type rather than on this instance, and
        /// are skipped when null.
        /// </summary>
        public void DeviceInitialize(string statsURL, string transURL, DeviceDataLists dataLists, Action<string> logCallback, bool usePreconfiguredWebProxy = false, IWebProxy webProxy = null)
        {
            if (!string.IsNullOrWhiteSpace(statsURL))
            {
                _statsURL = statsURL;
            }

            if (!string.IsNullOrWhiteSpace(transURL))
            {
                _transURL = transURL;
            }

            _clientLogCallback = logCallback;
            if (dataLists != null)
            {
                Transaction.Initialize(dataLists.DebitAID, dataLists.DualAID, dataLists.RIDsBrand);
            }

            _usePreconfiguredWebProxy = usePreconfiguredWebProxy;
            _webProxy = webProxy;
        }
        /// <summary>
        /// Refuses when a connected manager already exists; otherwise it builds settings from the
        /// request, creates a new manager and connects. Replies are Success/0, Fail/1 for a refused
        /// or failed connect, and Error/2 for any exception inside the try.
        /// </summary>
        public DeviceConnectReply DeviceConnect(DeviceConnectRequest req)
        {
            DeviceConnectReply reply = new DeviceConnectReply();

            if (_commands != null && _commands.Connected)
            {
                reply.response = "Fail";
                reply.responsecode = "1";
                reply.description = "ALREADY CONNECTED";
                return reply;
            }
            else
            {
                CommSettings cs = null;
                // The connection type is matched case-insensitively. Anything other than serial or
                // usb, an empty string included, falls through to Ethernet.
                if (req.connectiontype.ToLower() == "serial")
                {
                    SerialInterface siCommSettings = new SerialInterface();
                    siCommSettings.ComPort = req.commport;
                    // Autodetect is on for "1" or any casing of "yes". With it on, baud rate, data
                    // bits, stop bits, parity and flow control are not taken from the request.
                    if (req.autodetect == "1" || req.autodetect.ToLower() == "yes")
                    {
                        siCommSettings.AutoDetect = AutoDetect.ON;
                    }
                    else
                    {
                        siCommSettings.AutoDetect = AutoDetect.OFF;
                        // The numeric request values are cast straight to the enums, so they must
                        // match those enums' underlying values.
                        siCommSettings.BaudRate = (BaudRate)req.baudrate;
                        siCommSettings.DataBits = (DataBits)req.databits;
                        siCommSettings.StopBits = (StopBits)req.stopbits;
                        // Lower-cases the caller's request object in place. Any parity text other
                        // than even or odd, such as "mark", becomes None.
                        req.parity = req.parity.ToLower();
                        if (req.parity == "even")
                            siCommSettings.Parity = Parity.Even;
                        else if (req.parity == "odd")
                            siCommSettings.Parity = Parity.Odd;
                        else
                            siCommSettings.Parity = Parity.None;

                        // hardware selects RTS/CTS, xonxoff or xon/xoff selects XON/XOFF, and
                        // anything else means no flow control. This line also rewrites the request
                        // field.
                        req.flowcontrol = req.flowcontrol.ToLower();
                        if (req.flowcontrol == "hardware")
                            siCommSettings.FlowControl = FlowControl.RTSCTS;
                        else if (req.flowcontrol == "xonxoff" ||
                            req.flowcontrol == "xon/xoff")
                            siCommSettings.FlowControl = FlowControl.XONXOFF;
                        else
                            siCommSettings.FlowControl = FlowControl.NONE;
                    }
                    cs = siCommSettings;
                }
                else if (req.connectiontype.ToLower() == "usb")
                {
                    // USB uses the same "1"/"yes" autodetect test, but the product and vendor IDs
                    // are parsed either way.
                    USBInterface usbInterface = new USBInterface();
                    if (req.autodetect == "1" || req.autodetect.ToLower() == "yes")
                        usbInterface.AutoDetect = AutoDetect.ON;
                    else
                        usbInterface.AutoDetect = AutoDetect.OFF;

                    // IDs are parsed as hexadecimal, so "1A" gives 26. This parse runs before the
                    // try, so a non-hex string or a value above FFFF throws to the caller instead
                    // of producing an Error reply.
                    usbInterface.ProductId = Convert.ToUInt16(req.productid, 16);
                    usbInterface.VendorId = Convert.ToUInt16(req.vendorid, 16);
                    cs = usbInterface;
                }
                else
                {
                    EthernetInterface ethernetInterface = new EthernetInterface()
                    {
                        IP = req.ip,
                        Port = req.port.ToString()
                    };
                    cs = ethernetInterface;
                }

                Dictionary<string, string> car = null;

                try
                {
                    // A new manager is created on every attempt. Its logger ignores the second
                    // lambda argument and forwards only the message.
                    _commands = new CommandManager((msg, isWriteLog) => _clientLogCallback?.Invoke(msg));
                    _commands.Connect(cs);
                    // A failed connect leaves the new, unconnected manager in _commands. The next
                    // DeviceConnect therefore passes the already-connected check and tries again.
                    if (!_commands.Connected)
                    {
                        reply.response = "Fail";
                        reply.responsecode = "1";
                        reply.description = _commands.ConnectedMessage;
                        _clientLogCallback(reply.description);
                    }
                    else
                    {
                        reply.response = "Success";
                        reply.responsecode = "0";
                        if (cs is SerialInterface)
                        {
                            reply.description = "Connected on " + ((SerialInterface)cs).ComPort;
                        }
                        else if (cs is USBInterface)
                        {
                            // X2 pads to at least two hex digits: 26 prints as 1A, 3 as 03, and
                            // larger IDs keep all their digits.
                            reply.description = "Connected on USB PID " + ((USBInterface)cs).ProductId.ToString("X2") + " VID " + ((USBInterface)cs).VendorId.ToString("X2");
                        }
                        else
                        {
                            reply.description = "Connected on " + ((EthernetInterface)cs).IP + ":" + ((EthernetInterface)cs).Port;
                        }
                        _commands.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "Welcome"));
                        car = _commands.DeviceCaracteristics;
                        // First throws if MANUFACTURE or DEVICE is missing, and the indexer two
                        // lines down throws for a missing serial-number key. Either exception
                        // turns the reply into Error even though the link is up and _commands
                        // stays connected.
                        reply.deviceMake = car.Where(x => x.Key.Equals("MANUFACTURE")).First().Value;
                        reply.deviceModel = car.Where(x => x.Key.Equals("DEVICE")).First().Value;
                        _clientLogCallback(string.Format("{0}: {1}/{2} - serial {3} - RBA {4}", reply.description, reply.deviceMake, reply.deviceModel, car["MANUFACTURING_SERIAL_NUMBER"], _commands.RBAVersion.Version));
                    }
                }
                catch (Exception ex)
                {
                    reply.response = "Error";
                    reply.responsecode = "2";
                    // Walks the exception chain from outer to inner, appending each message
                    // followed by CRLF. An outer exception wrapping one inner exception therefore
                    // gives two lines; the starting null description concatenates as empty.
                    do
                    {
                        reply.description += ex.Message + "\r\n";
                        ex = ex.InnerException;
                    } while (ex != null);
                    _clientLogCallback(reply.description);
                }

                return reply;
            }
        }

        /// <summary>
        /// Succeeds only with a connected manager. Whatever happens in stop, disconnect or dispose,
        /// the finally clears _commands so a later DeviceConnect starts fresh.
        /// </summary>
        public DeviceDisconnectReply DeviceDisconnect()
        {
            DeviceDisconnectReply reply = new DeviceDisconnectReply();

            if (_commands == null || !_commands.Connected)
            {
                reply.response = "Fail";
                reply.responsecode = "1";
                reply.description = "NOT CONNECTED";
                return reply;
            }
            else
            {
                try
                {
                    // The queue is stopped first: its thread sends what is still queued (a sale's
                    // closing reset and Offline) while the pad is connected.
                    _commands.Stop();
                    _commands.Disconnect();
                    _commands.Dispose();
                    reply.response = "Success";
                    reply.responsecode = "0";
                    reply.description = "Disconnected";
                }
                catch (Exception ex)
                {
                    reply.response = "Error";
                    reply.responsecode = "2";
                    reply.description = ex.Message;
                }
                finally
                {
                    _commands = null;
                }
            }
            return reply;
        }

        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            // The cast on null is required. Both five-argument overloads end in a delegate
            // parameter, so a bare null would be ambiguous to the compiler.
            DeviceProcessKeyedTransaction(cfg, req, replyCallback, statusCallback, (Func<string, Dictionary<string, string>>)null);
        }

        /// <summary>
        /// Keyed sale: manual entry is forced on, while swipe, EMV, PIN debit, cashback, deferred
        /// amount and quick chip are forced off and contactless is None. Tenders, receipt,
        /// signature, surcharge, tip, totals, encryption and the address, ZIP and CVV2 prompts come
        /// from the caller. EMV connectivity status and merchant decision are not assigned here.
        /// </summary>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            InternalDeviceTransactionConfig cfgInternal = new InternalDeviceTransactionConfig();
            cfgInternal.cfg_cashback = "0";
            cfgInternal.cfg_contactlessMode = "None";
            cfgInternal.cfg_credit = cfg.cfg_credit;
            cfgInternal.cfg_EBT = cfg.cfg_EBT;
            cfgInternal.cfg_FoodStamps = cfg.cfg_FoodStamps;
            cfgInternal.cfg_WIC = cfg.cfg_WIC;
            cfgInternal.cfg_emvEnabled = "0";
            cfgInternal.cfg_gift = cfg.cfg_gift;
            cfgInternal.cfg_PINdebit = "0";
            cfgInternal.cfg_receipt = cfg.cfg_receipt;
            cfgInternal.cfg_signature = cfg.cfg_signature;
            cfgInternal.cfg_swipeReceiptThreshold = cfg.cfg_swipeReceiptThreshold;
            cfgInternal.cfg_NOCVM_SignatureThreshold = cfg.cfg_NOCVM_SignatureThreshold;
            cfgInternal.cfg_surcharge = cfg.cfg_surcharge;
            cfgInternal.cfg_swipeEnabled = "0";
            cfgInternal.cfg_tip = cfg.cfg_tip;
            cfgInternal.cfg_totals = cfg.cfg_totals;
            cfgInternal.cfg_requireEncryption = cfg.cfg_requireEncryption;
            cfgInternal.cfg_manualEnabled = "1";
            cfgInternal.cfg_deferredAmount = "0";
            cfgInternal.cfg_quickchip = "0";
            cfgInternal.cfg_addressprompt = cfg.cfg_addressprompt;
            cfgInternal.cfg_zipprompt = cfg.cfg_zipprompt;
            cfgInternal.cfg_cvv2prompt = cfg.cfg_cvv2prompt;

            DeviceProcessTransaction(cfgInternal, req, replyCallback, statusCallback, iiasCallback, null);
        }

        /// <summary>
        /// Same mapping as the keyed overload above. Only the callback slot differs: this one fills
        /// the BIN-lookup parameter and leaves the string-keyed one null.
        /// </summary>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback)
        {
            InternalDeviceTransactionConfig cfgInternal = new InternalDeviceTransactionConfig();
            cfgInternal.cfg_cashback = "0";
            cfgInternal.cfg_contactlessMode = "None";
            cfgInternal.cfg_credit = cfg.cfg_credit;
            cfgInternal.cfg_EBT = cfg.cfg_EBT;
            cfgInternal.cfg_FoodStamps = cfg.cfg_FoodStamps;
            cfgInternal.cfg_WIC = cfg.cfg_WIC;
            cfgInternal.cfg_emvEnabled = "0";
            cfgInternal.cfg_gift = cfg.cfg_gift;
            cfgInternal.cfg_PINdebit = "0";
            cfgInternal.cfg_receipt = cfg.cfg_receipt;
            cfgInternal.cfg_signature = cfg.cfg_signature;
            cfgInternal.cfg_swipeReceiptThreshold = cfg.cfg_swipeReceiptThreshold;
            cfgInternal.cfg_NOCVM_SignatureThreshold = cfg.cfg_NOCVM_SignatureThreshold;
            cfgInternal.cfg_surcharge = cfg.cfg_surcharge;
            cfgInternal.cfg_swipeEnabled = "0";
            cfgInternal.cfg_tip = cfg.cfg_tip;
            cfgInternal.cfg_totals = cfg.cfg_totals;
            cfgInternal.cfg_requireEncryption = cfg.cfg_requireEncryption;
            cfgInternal.cfg_manualEnabled = "1";
            cfgInternal.cfg_deferredAmount = "0";
            cfgInternal.cfg_quickchip = "0";
            cfgInternal.cfg_addressprompt = cfg.cfg_addressprompt;
            cfgInternal.cfg_zipprompt = cfg.cfg_zipprompt;
            cfgInternal.cfg_cvv2prompt = cfg.cfg_cvv2prompt;

            DeviceProcessTransaction(cfgInternal, req, replyCallback, statusCallback, null, iiasBINLookupCallback);
        }

        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            // Null is cast to pick the string-keyed IIAS overload, for the same ambiguity reason
            // as in the keyed form.
            DeviceProcessTransaction(cfg, req, replyCallback, statusCallback, (Func<string, Dictionary<string, string>>)null);
        }

        /// <summary>
        /// Card-present sale: every entry-mode and EMV field is copied from the caller. Manual
        /// entry and the address, ZIP and CVV2 prompts are forced to "0".
        /// </summary>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            InternalDeviceTransactionConfig cfgInternal = new InternalDeviceTransactionConfig();
            cfgInternal.cfg_cashback = cfg.cfg_cashback;
            cfgInternal.cfg_contactlessMode = cfg.cfg_contactlessMode;
            cfgInternal.cfg_credit = cfg.cfg_credit;
            cfgInternal.cfg_EBT = cfg.cfg_EBT;
            cfgInternal.cfg_FoodStamps = cfg.cfg_FoodStamps;
            cfgInternal.cfg_WIC = cfg.cfg_WIC;
            cfgInternal.cfg_emvEnabled = cfg.cfg_emvEnabled;
            cfgInternal.cfg_gift = cfg.cfg_gift;
            cfgInternal.cfg_PINdebit = cfg.cfg_PINdebit;
            cfgInternal.cfg_receipt = cfg.cfg_receipt;
            cfgInternal.cfg_signature = cfg.cfg_signature;
            cfgInternal.cfg_swipeReceiptThreshold = cfg.cfg_swipeReceiptThreshold;
            cfgInternal.cfg_NOCVM_SignatureThreshold = cfg.cfg_NOCVM_SignatureThreshold;
            cfgInternal.cfg_surcharge = cfg.cfg_surcharge;
            cfgInternal.cfg_swipeEnabled = cfg.cfg_swipeEnabled;
            cfgInternal.cfg_tip = cfg.cfg_tip;
            cfgInternal.cfg_totals = cfg.cfg_totals;
            cfgInternal.cfg_requireEncryption = cfg.cfg_requireEncryption;
            cfgInternal.cfg_emvConnectivityStatus = cfg.cfg_emvConnectivityStatus;
            cfgInternal.cfg_emvMerchantDecision = cfg.cfg_emvMerchantDecision;
            cfgInternal.cfg_deferredAmount = cfg.cfg_deferredAmount;
            cfgInternal.cfg_quickchip = cfg.cfg_quickchip;
            cfgInternal.cfg_manualEnabled = "0";
            cfgInternal.cfg_addressprompt = "0";
            cfgInternal.cfg_zipprompt = "0";
            cfgInternal.cfg_cvv2prompt = "0";

            DeviceProcessTransaction(cfgInternal, req, replyCallback, statusCallback, iiasCallback, null);
        }

        /// <summary>
        /// Identical mapping to the overload above, except the delegate goes into the BIN-lookup
        /// slot instead.
        /// </summary>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback)
        {
            InternalDeviceTransactionConfig cfgInternal = new InternalDeviceTransactionConfig();
            cfgInternal.cfg_cashback = cfg.cfg_cashback;
            cfgInternal.cfg_contactlessMode = cfg.cfg_contactlessMode;
            cfgInternal.cfg_credit = cfg.cfg_credit;
            cfgInternal.cfg_EBT = cfg.cfg_EBT;
            cfgInternal.cfg_FoodStamps = cfg.cfg_FoodStamps;
            cfgInternal.cfg_WIC = cfg.cfg_WIC;
            cfgInternal.cfg_emvEnabled = cfg.cfg_emvEnabled;
            cfgInternal.cfg_gift = cfg.cfg_gift;
            cfgInternal.cfg_PINdebit = cfg.cfg_PINdebit;
            cfgInternal.cfg_receipt = cfg.cfg_receipt;
            cfgInternal.cfg_signature = cfg.cfg_signature;
            cfgInternal.cfg_swipeReceiptThreshold = cfg.cfg_swipeReceiptThreshold;
            cfgInternal.cfg_NOCVM_SignatureThreshold = cfg.cfg_NOCVM_SignatureThreshold;
            cfgInternal.cfg_surcharge = cfg.cfg_surcharge;
            cfgInternal.cfg_swipeEnabled = cfg.cfg_swipeEnabled;
            cfgInternal.cfg_tip = cfg.cfg_tip;
            cfgInternal.cfg_totals = cfg.cfg_totals;
            cfgInternal.cfg_requireEncryption = cfg.cfg_requireEncryption;
            cfgInternal.cfg_emvConnectivityStatus = cfg.cfg_emvConnectivityStatus;
            cfgInternal.cfg_emvMerchantDecision = cfg.cfg_emvMerchantDecision;
            cfgInternal.cfg_deferredAmount = cfg.cfg_deferredAmount;
            cfgInternal.cfg_quickchip = cfg.cfg_quickchip;
            cfgInternal.cfg_manualEnabled = "0";
            cfgInternal.cfg_addressprompt = "0";
            cfgInternal.cfg_zipprompt = "0";
            cfgInternal.cfg_cvv2prompt = "0";

            DeviceProcessTransaction(cfgInternal, req, replyCallback, statusCallback, null, iiasBINLookupCallback);
        }

        /// <summary>
        /// Shared end point of all sale overloads; their callers pass at most one non-null IIAS
        /// delegate. An open form process blocks the sale, and the refusal goes through the reply
        /// callback rather than an exception.
        /// </summary>
        private void DeviceProcessTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> transactionCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, Func<Dictionary<string, string>> iiasBINLookupCallback)
        {
            if (_formProcess != null)
            {
                transactionCallback(new DeviceTransactionReply()
				{
					response = "Error",
					responsecode = "2",
					description = "Ongoing form process: can not process request."
				});
			}
			else
			{
                // The context captures the URLs, proxy and debug flag as they are now. The sale
                // receives the current manager, which is null if no connection was made.
                _transaction = new Transaction(new Context { IsDebug = _debug, StatsURL = _statsURL, TransURL = _transURL, UsePreconfiguredProxy = _usePreconfiguredWebProxy, WebProxy = _webProxy, TransactionConfiguration = cfg, TransactionRequest = req, ReplyCallback = transactionCallback, StatusCallback = statusCallback, IIASCallback = iiasCallback, IIASBINLookupCallback = iiasBINLookupCallback }, _commands);
                // _transaction is assigned before Go runs, so until Go returns,
                // DeviceSetDeferredAmount, DeviceTransactionCancel and the form guards see this
                // sale. Only after Go returns is it disposed and cleared.
                _transaction.Go();
                _transaction.Dispose();
                _transaction = null;
            }
        }

        /// <summary>
        /// Hands the cashier's amount to the running sale, which waits for it; with no sale running
        /// it does nothing.
        /// </summary>
        public void DeviceSetDeferredAmount(DeviceDeferredAmountRequest deferredAmount)
        {
            _transaction?.SetDeferredAmount(deferredAmount);
        }

        public DevicePassThroughReply DevicePassThrough(string command, Action<string> responseCallback)
        {
            return null;
        }

        public DeviceCapabilitiesReply DeviceGetCapabilities()
        {
            return null;
        }

        /// <summary>
        /// A sale that is posting or has already posted is refused with Fail. Otherwise Cancel is
        /// called with a null argument and Success is reported as soon as that call returns. Any
        /// exception, including one raised when no sale is held, becomes Error/2 with its message.
        /// </summary>
        public DeviceTransactionCancelReply DeviceTransactionCancel()
        {
            DeviceTransactionCancelReply reply = new DeviceTransactionCancelReply();
            try
			{
				if (_transaction.State.IsPosting || _transaction.State.HasPosted)
				{
					reply.response = "Fail";
					reply.responsecode = "1";
					reply.description = "Transaction is Posting; can NOT cancel!";
				}
				else
				{
                    _transaction.Cancel(null);
                    reply.response = "Success";
                    reply.responsecode = "0";
                    reply.description = "Cancelled";
				}
            }
            catch (Exception ex)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = ex.Message;
            }

            return reply;
        }

        /// <summary>
        /// The payload root must contain an Ingenico element holding Config, Contact and/or
        /// Contactless, and an element counts only when its text is not blank. When
        /// responseCallback is non-null, the finally delivers the reply on every path, including
        /// the early "No configuration data found" return.
        /// </summary>
        public void DeviceConfigure(string xml, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
            DeviceDataReply reply = new DeviceDataReply();

            try
            {
                // If the Ingenico element is missing, x is null and the next line throws. The
                // catch reports that as Error with the exception type name.
                XElement x = XElement.Parse(xml).Element("Ingenico");
                XElement configParms = x.Element("Config");
                XElement emvContact = x.Element("Contact");
                XElement emvContactless = x.Element("Contactless");
                // XElement.Value joins all descendant text, so an element containing only empty
                // child elements counts as absent.
                bool isConfig = configParms != null && !string.IsNullOrWhiteSpace(configParms.Value) ? true : false;
                bool isContact = emvContact != null && !string.IsNullOrWhiteSpace(emvContact.Value) ? true : false;
                bool isContactless = emvContactless != null && !string.IsNullOrWhiteSpace(emvContactless.Value) ? true : false;
                if (!isConfig && !isContact && !isContactless)
                {
                    reply.response = "Fail";
                    reply.responsecode = "1";
                    reply.description = "No configuration data found";
                    return;
                }

                bool requiredReboot = false;
                string message = string.Empty;

                // Sections run in a fixed order, Config, Contact, Contactless, each followed by an
                // Offline request in the queue. An exception in one section skips the later
                // sections and the reboot.
                if (isConfig)
                {
                    if (statusCallback != null)
                    {
                        statusCallback("Configuring DFS parameters");
                    }
                    Configure(configParms.Value);
                    _commands.EnqueueRequest(new Offline());
                    message = "Config";
                    if (statusCallback != null)
                    {
                        statusCallback("Success");
                    }
                }

                if (isContact)
                {
                    if (statusCallback != null)
                    {
                        statusCallback("Uploading EMVCONTACT.XML");
                    }
                    Download("EMVCONTACT.XML", Encoding.UTF8.GetBytes(emvContact.Value));
                    _commands.EnqueueRequest(new Offline());
                    // With only Contact and Contactless present, message becomes "Contact,
                    // Contactless" and the description reads "Items configured: Contact,
                    // Contactless - Rebooted device".
                    message += string.IsNullOrWhiteSpace(message) ? "Contact" : ", Contact";
                    if (statusCallback != null)
                    {
                        statusCallback("Success");
                    }
                    // Only the EMV files set the reboot flag, so a Config-only payload finishes
                    // without rebooting.
                    requiredReboot = true;
                }

                if (isContactless)
                {
                    if (statusCallback != null)
                    {
                        statusCallback("Uploading EMVCLESS.XML");
                    }
                    Download("EMVCLESS.XML", Encoding.UTF8.GetBytes(emvContactless.Value));
                    _commands.EnqueueRequest(new Offline());
                    message += string.IsNullOrWhiteSpace(message) ? "Contactless" : ", Contactless";
                    if (statusCallback != null)
                    {
                        statusCallback("Success");
                    }
                    requiredReboot = true;
                }

                if (requiredReboot)
                {
                    if (statusCallback != null)
                    {
                        statusCallback("Rebooting device");
                    }
                    // Reboot is called on the manager directly, unlike FenviLin.Reboot, so
                    // _commands is kept afterwards.
                    _commands.Reboot();
                }
                reply.response = "Success";
                reply.responsecode = "0";
                reply.description = "Items configured: " + message + (requiredReboot ? " - Rebooted device" : "");
            }
            catch (Exception ex)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "DeviceConfigure [" + ex.GetType().Name + "]: " + ex.Message;
            }
            finally
            {
                if (responseCallback != null)
                {
                    responseCallback(reply);
                }
            }
        }

        public void DeviceDownload(byte[] data, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
            // The bytes are decoded as UTF-8 and then handled exactly like a configuration XML
            // string.
            string xml = System.Text.Encoding.UTF8.GetString(data);
            DeviceConfigure(xml, responseCallback, statusCallback);
        }
        /// <summary>
        /// A missing manager and a lost connection are checked separately, both as Error/2. Success
        /// means the four requests were queued in order (Online, HardReset, Offline, welcome
        /// prompt), not that the pad has finished them.
        /// </summary>
        public DeviceResetReply Reset()
        {
            DeviceResetReply reply = new DeviceResetReply();

            if (_commands == null)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "No 'command' object instantiated.";
                return reply;
            }

            if (!_commands.Connected)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Not connected.";
                return reply;
            }
            try
            {
                _commands.EnqueueRequest(new Online());
                _commands.EnqueueRequest(new HardReset(CommandDirection.ToDevice));
                _commands.EnqueueRequest(new Offline());
                _commands.EnqueueRequest(new FormEntryRequest("MSG.K3Z", "PROMPTLINE1", "Welcome"));
                reply.response = "Success";
                reply.responsecode = "0";
                reply.description = "Hard Reset";
            }
            catch (Exception ex)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = ex.Message;
            }
            return reply;
        }
        /// <summary>
        /// Unlike Reset, a missing connection replies Fail/1. After asking the pad to reboot, the
        /// manager is disposed and cleared without the Stop and Disconnect steps of
        /// DeviceDisconnect, so a new DeviceConnect is needed afterwards.
        /// </summary>
        public DeviceRebootReply Reboot()
        {
            DeviceRebootReply reply = new DeviceRebootReply();

            if (_commands == null)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "No 'command' object instantiated.";
                return reply;
            }

            if (!_commands.Connected)
            {
                reply.response = "Fail";
                reply.responsecode = "1";
                reply.description = "Not connected.";
                return reply;
            }

            _commands.Reboot();
            _commands.Dispose();
            _commands = null;

            reply.response = "Success";
            reply.responsecode = "0";
            reply.description = "Rebooting";
            return reply;
        }

        /// <summary>
        /// Throws while a sale is held, unlike the sale path, which replies through its callback.
        /// With no open form, a process is created. With one open, a non-null callback replaces it
        /// with a new process, while a null callback reuses the open one and its earlier callback.
        /// The process receives the manager held at creation time.
        /// </summary>
        public void DeviceProcessFormStart(DeviceFormRequest formRequest, Action<DeviceFormReplyBase> formCallback)
		{
			if (_transaction != null)
			{
				throw new InvalidOperationException("Ongoing transaction: can not process request.");
			}

			if (_formProcess == null)
			{
				_formProcess = new GalvaTix.FormProcess(_commands, formCallback, _clientLogCallback);
			}
			else if (formCallback != null)
			{
				_formProcess = new GalvaTix.FormProcess(_commands, formCallback, _clientLogCallback);
			}

			_formProcess.Start(formRequest);
		}

		/// <summary>
		/// Update, line-item and end calls need a process opened by DeviceProcessFormStart and no
		/// running sale; breaking either rule throws InvalidOperationException.
		/// </summary>
		public void DeviceProcessFormUpdate(DeviceFormRequest formRequest)
		{
			if (_transaction != null)
			{
				throw new InvalidOperationException("Ongoing transaction: can not process request.");
			}

			if (_formProcess == null)
			{
				throw new InvalidOperationException("No ongoing form process: can not process request.");
			}
			
			_formProcess.Update(formRequest);
		}

		public void DeviceProcessFormLineItem(DeviceFormLineItemRequest formLineItemRequest)
		{
			if (_transaction != null)
			{
				throw new InvalidOperationException("Ongoing transaction: can not process request.");
			}

			if (_formProcess == null)
			{
				throw new InvalidOperationException("No ongoing form process: can not process request.");
			}
			
			_formProcess.LineItem(formLineItemRequest);
		}

		public void DeviceProcessFormEnd()
		{
			if (_transaction != null)
			{
				throw new InvalidOperationException("Ongoing transaction: can not process request.");
			}

			if (_formProcess == null)
			{
				throw new InvalidOperationException("No ongoing form process: can not process request.");
			}

			_formProcess.End();
            // The field is cleared only after End returns. If End throws, the process stays open
            // and keeps blocking sales.
            _formProcess = null;
		}

		#endregion ITaldeToDevice

    }
}
