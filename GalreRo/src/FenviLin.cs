/*
 * Adapts a payment terminal to the ITaldeToDevice interface by turning each host request into
 * calls on a set of device components and mapping their error codes into reply objects, with
 * responsecode "0" for success and mostly "2" for errors. The constructor builds the components
 * and hands all of them one shared SharedUnits bag, so they reach each other through it. The
 * expected order is DeviceInitialize (URLs, data lists, logging), then DeviceConnect, which reads
 * the ini file and brings the device up step by step, then transactions, form sessions,
 * configuration or downloads, and finally DeviceDisconnect or Dispose. Every public transaction
 * overload fills an InternalDeviceTransactionConfig and funnels into one private
 * DeviceProcessTransaction, which catches the library's reply through TransactionReplyHandler
 * before passing it on. Transactions and form sessions exclude each other through
 * _transactionInProgress and _formProcess.
 */
using System;
using System.Collections.Generic;
using NorlaZa;
using System.Net;
using System.Threading;
using TalsaNex;

namespace GalreRo
{
    /// <summary>
    /// Holds one SharedUnits per adapter instance; every device operation below goes through the
    /// components in it, above all s.dll, s.sph and s.mbase.
    /// </summary>
    public class FenviLin : ITaldeToDevice
    {
        /// <summary>
        /// Shared bag of component references handed to each component and to FormProcess.
        /// GetSharedUnits exposes this same instance, so changes made through it affect this adapter.
        /// </summary>
        public class SharedUnits
        {
            public EMV emv;
            public obbebex915DLLBase dll;
            public msgGlobals mglobals;
            public transaction transact;
            public serialPortHandler sph;
            public msgBase mbase;
            public signatureHandler sH;
            public commonCode cC;
            public Command command;
            public DCommands dcommands;

            public SharedUnits()
            {

            }
        };
        /// <summary>
        /// The single bag created with the adapter. The constructor fills it, and the same
        /// reference goes to every component, to GetSharedUnits callers and to FormProcess when a
        /// form session starts.
        /// </summary>
        SharedUnits s = new SharedUnits();

        /// <summary>
        /// Set only by DeviceInitialize, and only when a non-null callback is given. It is passed
        /// to the library at DoInitialize, used by DeviceConnect to log each step's result, and
        /// handed to FormProcess.
        /// </summary>
        internal Action<string> loggingCallback = null;

        public string version = "1.0.0";
        /// <summary>
        /// Default endpoint. DeviceUpdateURLs and DeviceInitialize replace it only with a non-blank
        /// value. DeviceConnect copies it into the library config, so a change made after
        /// connecting reaches the library only through DeviceUpdateURLs.
        /// </summary>
        internal string statsURL = "https://stats.taldeto.com";
        internal string transURL = "https://trans.taldeto.com";

        /// <summary>
        /// Copied into s.mbase.debug at the start of most operations, so mbase follows this flag
        /// and not a value set on it directly.
        /// </summary>
        public bool debug = false;

        /// <summary>
        /// Proxy settings are stored here and handed to the library config in DeviceConnect. A null
        /// proxy is stored as null.
        /// </summary>
        internal IWebProxy Proxy = null;
        internal bool UsePreconfigProxy = false;

        /// <summary>
        /// Given to s.emv by DeviceInitialize; it is not used anywhere else in this class.
        /// </summary>
        internal DeviceDataLists DataLists = null;

        /// <summary>
        /// True while the private DeviceProcessTransaction runs. It is cleared when that method
        /// finishes or when DeviceTransactionCancel succeeds. The form methods throw while it is
        /// set.
        /// </summary>
        private bool _transactionInProgress = false;
        /// <summary>
        /// Filled by TransactionReplyHandler when the library reports a result and cleared at the
        /// start of each transaction, so a stale reply cannot leak into a new one.
        /// </summary>
        private DeviceTransactionReply LastTransactionReply = null;
        /// <summary>
        /// Non-null from the first DeviceProcessFormStart until DeviceProcessFormEnd. While it is
        /// set, transactions are refused.
        /// </summary>
        private FormProcess _formProcess = null;
        /// <summary>
        /// Remembered by DeviceConnect, even if the connect then fails. DeviceDownload reads its
        /// connection type and passes it to the downloader.
        /// </summary>
        private DeviceConnectRequest _connectRequest = null;

        public FenviLin()
        {
            // All ten components are created first, so that every setupParms call below finds each
            // field of the bag already filled.
            s.emv = new EMV();
            s.dll = new obbebex915DLLBase();
            s.mglobals = new msgGlobals();
            s.transact = new transaction();
            s.mbase = new msgBase();
            s.sph = new serialPortHandler();
            s.sH = new signatureHandler();
            s.cC = new commonCode();
            s.command = new Command();
            s.dcommands = new DCommands();

            // Every holder gets the same SharedUnits instance so the components can reach each other; all
            // of them must be created above before any setupParms call.
            s.mbase.setupParms(s);
            s.emv.setupParms(s);
            s.dll.setupParms(s);
            s.transact.setupParms(s);
            s.mbase.setupParms(s);
            s.sph.setupParms(s);
            s.sH.setupParms(s);
            s.cC.setupParms(s);
            s.dcommands.setupParms(s);
            s.command.setupParms(s);

        }

        /// <summary>
        /// Returns the live instance, not a copy, so callers share the same component objects that
        /// this adapter uses.
        /// </summary>
        public SharedUnits GetSharedUnits()
        {
            return s;
        }
        
        /// <summary>
        /// The URL fields keep their old value when the argument is blank, but s.dll.UpdateURLs
        /// gets the arguments exactly as passed. The debug flag, the proxy flag and the proxy are
        /// always overwritten, including with null.
        /// </summary>
        public void DeviceUpdateURLs(bool debug, string statsURL, string transURL, bool usePreconfigProxy = false, IWebProxy proxy = null)
        {
            if (!String.IsNullOrWhiteSpace(statsURL)) this.statsURL = statsURL;
            if (!String.IsNullOrWhiteSpace(transURL)) this.transURL = transURL;

            this.debug = debug;
            this.UsePreconfigProxy = usePreconfigProxy;
            this.Proxy = proxy;

            s.dll.UpdateURLs(debug, statsURL, transURL, usePreconfigProxy, proxy);
        }
        /// <summary>
        /// Only stores settings; nothing is sent to the device here. A non-null logging callback
        /// also turns debug on for this adapter and for mbase. A null callback leaves the previous
        /// callback and debug flag unchanged. The URLs follow the same non-blank rule as in
        /// DeviceUpdateURLs.
        /// </summary>
        public void DeviceInitialize(string statsURL, string transURL, DeviceDataLists dataLists, Action<string> loggingCallback, bool usePreconfigProxy = false, IWebProxy proxy = null)
        {
            if (!String.IsNullOrWhiteSpace(statsURL)) this.statsURL = statsURL;
            if (!String.IsNullOrWhiteSpace(transURL)) this.transURL = transURL;

            if (loggingCallback != null)
            {
                this.loggingCallback = loggingCallback;
                debug = true;
                s.mbase.debug = true;
            }
            UsePreconfigProxy = usePreconfigProxy;
            this.Proxy = proxy;

            DataLists = dataLists;

            s.emv.setDataLists(DataLists);

            return;
        }
        /// <summary>
        /// Brings the device up in a fixed order: library initialize, port open, startup, version
        /// query, then (for MX) form files and a command. Each failing step returns at once with
        /// responsecode "2" and its own description. Later steps are skipped, and earlier ones are
        /// not undone here. On success the welcome screen is shown.
        /// </summary>
        public DeviceConnectReply DeviceConnect(DeviceConnectRequest req)
        {
            IniFile inifile;
            obbebex915DLLBase.obbebex915ErrorType ret;
            obbebex915DLLBase.obbebex915DLLConfig config = new obbebex915DLLBase.obbebex915DLLConfig();
            obbebex915DLLBase.obbebex915EMVConfig emvConfig = new obbebex915DLLBase.obbebex915EMVConfig();
            obbebex915DLLBase.obbebex915TransactionFormArray forms;
            forms = new obbebex915DLLBase.obbebex915TransactionFormArray();
            DeviceConnectReply reply = new DeviceConnectReply();
            
            // This string is also the ini section name for every device setting read below, and it
            // appears in the error texts.
            reply.deviceMake = "IxdaRa";

            // The ini file is opened and the request is stored before any step runs.
            inifile = new IniFile(req.configfile);
            _connectRequest = req;

            string connectionstring;
            switch (req.connectiontype.ToLower())
            {
                case "serial":
                    connectionstring = req.commport;
                    break;
                case "usb":
                    connectionstring = req.productid;
                    break;
                case "tcpip":
                case "tcp/ip":
                    if (!String.IsNullOrWhiteSpace(req.mac_address))
                        connectionstring = req.mac_address;
                    else
                        connectionstring = (req.ip + ":" + req.port);

                    break;
                default:
                    connectionstring = "Unknown";
                    break;
            }

            // copy configuration settings
            config.debug = debug;
            config.transURL = transURL;
            config.statsURL = statsURL;

            config.UsePreconfigProxy = UsePreconfigProxy;
            config.Proxy = Proxy;

            s.mbase.debug = config.debug;
            // Timeout in seconds for device messages; 120 when the key is missing.
            config.messageTimeoutSeconds = inifile.GetProfileInt(reply.deviceMake, "MessageTimeout", 120);
            config.languageBase = "";    // do NOT get this from the config file.  It is for font data downloads only!!!
            config.currencyCode = "";    // do NOT get this from the config file.  It is for font data downloads only!!!

            // These settings are read as integers and passed on as strings, so a missing key
            // becomes "0".
            emvConfig.merchantType = inifile.GetProfileInt(reply.deviceMake, "MerchantType", 0).ToString();
            emvConfig.displayAmount = inifile.GetProfileInt(reply.deviceMake, "DisplayAmount", 0).ToString();
            emvConfig.displayCard = inifile.GetProfileInt(reply.deviceMake, "DisplayCard", 0).ToString();
            emvConfig.displayExpired = inifile.GetProfileInt(reply.deviceMake, "DisplayExpired", 0).ToString();
            emvConfig.displayPINTry = inifile.GetProfileInt(reply.deviceMake, "DisplayPINTry", 0).ToString();
            // Both tag lists are plain strings taken from the ini file, with built-in defaults
            // used when the keys are absent.
            emvConfig.EMVMinimumTagList = inifile.GetProfileString(reply.deviceMake, "EMVMinimumTagList", "825F349F109F3C5355423E5F2A9F3750");
            emvConfig.EMVRequiredTagList = inifile.GetProfileString(reply.deviceMake, "EMVRequiredTagList", "4F5056575A8284878A959A9B9C5F245F2A5F305F349F029F039F069F079F089F099F119F0D9F0E9F0F9F109F129F1A9F1E9F219F269F279F339F349F359F369F379F399F3C9F409F419F539F6E9F7C5F205F285F2D5F56");

            // Only the exact value 1 enables the common communications object; any other value or
            // a missing key turns it off.
            if (inifile.GetProfileInt(reply.deviceMake, "UseCommonCommunications", 0) == 1)
                s.sph.usecommobject = true;
            else
                s.sph.usecommobject = false;

            // Each step from here on logs its result with a label when a logging callback was set.
            // The log line is written before the success check, so failures are logged too.
            ret = s.dll.OBBEBEX915DoInitialize(config, emvConfig, loggingCallback);
            if (loggingCallback != null)
                loggingCallback(ret.ToString() + " Initialize");

            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Error initializing " + reply.deviceMake;
                return reply;
            }

            // The whole request goes to the library, which picks the port details itself.
            ret = s.dll.obbebex915DoPortOpen(req);
            if (loggingCallback != null)
                loggingCallback(ret.ToString() + " Port Open");

            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Error opening " + reply.deviceMake + " " + req.connectiontype + " connecton at " + connectionstring;
                return reply;
            }

            // These flags are read after the port opens and before startup. invokeFA is later
            // checked by DeviceProcessTransaction, which also overwrites invokeXPI for each
            // transaction.
            s.mbase.invokeFA = (inifile.GetProfileInt(reply.deviceMake, "invokeFA", 0) == 1);
            s.mbase.invokeXPI = (inifile.GetProfileInt(reply.deviceMake, "invokeXPI", 0) == 1);
            
            // First command after the port opens; a failure here is reported as a failed device
            // reset.
            ret = s.dll.obbebex915DoStartup();
            if (loggingCallback != null)
                loggingCallback(ret.ToString() + " Startup (72)");
            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Error Resetting Device for First Use.";
                return reply;
            }

            // Queries the device and stores its version data in the library; the next call reads
            // that stored data back to fill deviceModel.
            ret = s.dll.obbebex915SetDeviceVersionInfo();
            if (loggingCallback != null)
                loggingCallback(ret.ToString() + " verify XPI");
            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Error verifying XPI and getting device info.";
                return reply;
            }
            obbebex915DLLBase.obbebex915IxdaraDeviceInfo versionInfo;
            versionInfo = s.dll.obbebex915GetDeviceVersionInfo();
            reply.deviceModel = versionInfo.deviceModel;

            // now, for the MX, we set the locations where the form file(s) exist.
            if (s.dll.LIB_TYPE.ToUpper() == "MX" && ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                forms.swipeCardForm = inifile.GetProfileString("Forms", "swipeCardForm", "");
                forms.creditDebitForm = inifile.GetProfileString("Forms", "creditDebitForm", "");
                forms.enterPINForm = inifile.GetProfileString("Forms", "enterPINForm", "");
                forms.cashBackForm = inifile.GetProfileString("Forms", "cashBackForm", "");
                forms.cashbackAmountForm = inifile.GetProfileString("Forms", "cashbackAmountForm", "");
                forms.getTipAmountForm = inifile.GetProfileString("Forms", "getTipAmountForm", "");
                forms.tipAmountForm = inifile.GetProfileString("Forms", "tipAmountForm", "");
                forms.totalAmountForm = inifile.GetProfileString("Forms", "totalAmountForm", "");
                forms.processingForm = inifile.GetProfileString("Forms", "processingForm", "");
                forms.cancelledForm = inifile.GetProfileString("Forms", "cancelledForm", "");
                forms.thankForm = inifile.GetProfileString("Forms", "thankForm", "");
                forms.signatureForm = inifile.GetProfileString("Forms", "signatureForm", "");
                forms.welcomeForm = inifile.GetProfileString("Forms", "welcomeForm", "");
                forms.messageForm = inifile.GetProfileString("Forms", "messageForm", "");
                forms.PromptForm = inifile.GetProfileString("Forms", "PromptForm", "");

                s.dll.SetFormArray(forms);

                if (ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    ret = s.sph.SendAndWait("S09<FS>", String.Empty);
            }

            // On non-MX libraries ret still holds the successful version-query result at this
            // point, so this check passes. On MX it reflects the S09<FS> send.
            if (loggingCallback != null)
                loggingCallback(ret.ToString() + " Reset Device");
            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Error Setting Up Device.";
                return reply;
            }

            reply.response = "Success";
            reply.responsecode = "0";
            reply.description = "OK";

            // Shown after the success reply is filled in; its result is not checked.
            s.dll.obbebex915DisplayWelcome();
            return reply;
        }
        /// <summary>
        /// Closes the port and reports getLastError on failure. DoDeInitialize runs in both
        /// branches, so the library is torn down even when the close fails.
        /// </summary>
        public DeviceDisconnectReply DeviceDisconnect()
        {
            obbebex915DLLBase.obbebex915ErrorType ret;
            DeviceDisconnectReply reply = new DeviceDisconnectReply();

            s.mbase.debug = this.debug;
            ret = s.dll.obbebex915DoPortClose();
            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Error disconnecting: " + s.dll.getLastError();
            }
            else
            {
                reply.response = "Success";
                reply.responsecode = "0";
                reply.description = "OK";
            }
            s.dll.obbebex915DoDeInitialize();
            return reply;
        }
        /// <summary>
        /// The cast to the string-taking Func picks the matching overload; a bare null would be
        /// ambiguous between the two five-argument overloads.
        /// </summary>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            DeviceProcessKeyedTransaction(cfg, req, replyCallback, statusCallback, (Func<string, Dictionary<string, string>>)null);
        }
        /// <summary>
        /// For a keyed entry, swipe, EMV, contactless, cashback and PIN debit are forced off and
        /// manual entry on. The keyed-only address, zip and CVV2 prompts are copied from cfg. This
        /// overload passes false as the server-check flag.
        /// </summary>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            var fullConfig = new InternalDeviceTransactionConfig();
            // these fields are not configurable in a keyed transaction:
            fullConfig.cfg_cashback = "0";
            fullConfig.cfg_contactlessMode = "None";
            fullConfig.cfg_emvEnabled = "0";
            fullConfig.cfg_PINdebit = "0";
            fullConfig.cfg_swipeEnabled = "0";
            fullConfig.cfg_emvMerchantDecision = "2";
            fullConfig.cfg_emvMerchantDecision = "0";
            fullConfig.cfg_manualEnabled = "1";

            // copy in the fields that are configurable in a keyed transaction
            fullConfig.cfg_credit = cfg.cfg_credit;
            fullConfig.cfg_gift = cfg.cfg_gift;
            fullConfig.cfg_loyalty = cfg.cfg_loyalty;
            fullConfig.cfg_receipt = cfg.cfg_receipt;
            fullConfig.cfg_signature = cfg.cfg_signature;
            fullConfig.cfg_surcharge = cfg.cfg_surcharge;
            fullConfig.cfg_tip = cfg.cfg_tip;
            fullConfig.cfg_totals = cfg.cfg_totals;
            fullConfig.cfg_addressprompt = cfg.cfg_addressprompt;
            fullConfig.cfg_zipprompt = cfg.cfg_zipprompt;
            fullConfig.cfg_cvv2prompt = cfg.cfg_cvv2prompt;
            fullConfig.cfg_requireEncryption = cfg.cfg_requireEncryption;
            fullConfig.cfg_tip = cfg.cfg_tip;

            // perform the actual credit card transaction
            DeviceProcessTransaction(fullConfig, req, replyCallback, statusCallback, iiasCallback, false);
        }

        /// <summary>
        /// Same settings as the overload above. The parameterless BIN callback is wrapped in a
        /// lambda that ignores the BIN string, and true is passed as the server-check flag.
        /// </summary>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback)
        {
            var fullConfig = new InternalDeviceTransactionConfig();
            // these fields are not configurable in a keyed transaction:
            fullConfig.cfg_cashback = "0";
            fullConfig.cfg_contactlessMode = "None";
            fullConfig.cfg_emvEnabled = "0";
            fullConfig.cfg_PINdebit = "0";
            fullConfig.cfg_swipeEnabled = "0";
            fullConfig.cfg_emvMerchantDecision = "2";
            fullConfig.cfg_emvMerchantDecision = "0";
            fullConfig.cfg_manualEnabled = "1";

            // copy in the fields that are configurable in a keyed transaction
            fullConfig.cfg_credit = cfg.cfg_credit;
            fullConfig.cfg_gift = cfg.cfg_gift;
            fullConfig.cfg_loyalty = cfg.cfg_loyalty;
            fullConfig.cfg_receipt = cfg.cfg_receipt;
            fullConfig.cfg_signature = cfg.cfg_signature;
            fullConfig.cfg_surcharge = cfg.cfg_surcharge;
            fullConfig.cfg_tip = cfg.cfg_tip;
            fullConfig.cfg_totals = cfg.cfg_totals;
            fullConfig.cfg_addressprompt = cfg.cfg_addressprompt;
            fullConfig.cfg_zipprompt = cfg.cfg_zipprompt;
            fullConfig.cfg_cvv2prompt = cfg.cfg_cvv2prompt;
            fullConfig.cfg_requireEncryption = cfg.cfg_requireEncryption;
            fullConfig.cfg_tip = cfg.cfg_tip;

            // perform the actual credit card transaction
            DeviceProcessTransaction(fullConfig, req, replyCallback, statusCallback, (bin) => { return iiasBINLookupCallback(); }, true);
        }

        /// <summary>
        /// The cast serves the same purpose as in the keyed overload: it avoids the ambiguity
        /// between the two IIAS callback types.
        /// </summary>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            DeviceProcessTransaction(cfg, req, replyCallback, statusCallback, (Func<string, Dictionary<string, string>>)null);
        }

        /// <summary>
        /// For a card-present transaction, all the reader settings are copied from cfg. Manual
        /// entry and the keyed-only address, zip and CVV2 prompts are forced to "0", and false is
        /// passed as the server-check flag.
        /// </summary>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            var fullConfig = new InternalDeviceTransactionConfig();

            // copy all fields over:
            fullConfig.cfg_cashback = cfg.cfg_cashback;
            fullConfig.cfg_contactlessMode = cfg.cfg_contactlessMode;
            fullConfig.cfg_credit = cfg.cfg_credit;
            fullConfig.cfg_emvEnabled = cfg.cfg_emvEnabled;
            fullConfig.cfg_gift = cfg.cfg_gift;
            fullConfig.cfg_loyalty = cfg.cfg_loyalty;
            fullConfig.cfg_PINdebit = cfg.cfg_PINdebit;
            fullConfig.cfg_receipt = cfg.cfg_receipt;
            fullConfig.cfg_signature = cfg.cfg_signature;
            fullConfig.cfg_surcharge = cfg.cfg_surcharge;
            fullConfig.cfg_swipeEnabled = cfg.cfg_swipeEnabled;
            fullConfig.cfg_tip = cfg.cfg_tip;
            fullConfig.cfg_totals = cfg.cfg_totals;
            fullConfig.cfg_emvConnectivityStatus = cfg.cfg_emvConnectivityStatus;
            fullConfig.cfg_emvMerchantDecision = cfg.cfg_emvMerchantDecision;
            fullConfig.cfg_requireEncryption = cfg.cfg_requireEncryption;

            // now set fields not relevant to real transactions:
            fullConfig.cfg_manualEnabled = "0";
            fullConfig.cfg_addressprompt = "0";
            fullConfig.cfg_zipprompt = "0";
            fullConfig.cfg_cvv2prompt = "0";
            fullConfig.cfg_requireEncryption = cfg.cfg_requireEncryption;

            DeviceProcessTransaction(fullConfig, req, replyCallback, statusCallback, iiasCallback, false);
        }

        /// <summary>
        /// Same mapping as the overload above, with the BIN callback wrapped so that the BIN string
        /// is ignored, and true passed as the server-check flag.
        /// </summary>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback)
        {
            var fullConfig = new InternalDeviceTransactionConfig();

            // copy all fields over:
            fullConfig.cfg_cashback = cfg.cfg_cashback;
            fullConfig.cfg_contactlessMode = cfg.cfg_contactlessMode;
            fullConfig.cfg_credit = cfg.cfg_credit;
            fullConfig.cfg_emvEnabled = cfg.cfg_emvEnabled;
            fullConfig.cfg_gift = cfg.cfg_gift;
            fullConfig.cfg_loyalty = cfg.cfg_loyalty;
            fullConfig.cfg_PINdebit = cfg.cfg_PINdebit;
            fullConfig.cfg_receipt = cfg.cfg_receipt;
            fullConfig.cfg_signature = cfg.cfg_signature;
            fullConfig.cfg_surcharge = cfg.cfg_surcharge;
            fullConfig.cfg_swipeEnabled = cfg.cfg_swipeEnabled;
            fullConfig.cfg_tip = cfg.cfg_tip;
            fullConfig.cfg_totals = cfg.cfg_totals;
            fullConfig.cfg_emvConnectivityStatus = cfg.cfg_emvConnectivityStatus;
            fullConfig.cfg_emvMerchantDecision = cfg.cfg_emvMerchantDecision;
            fullConfig.cfg_requireEncryption = cfg.cfg_requireEncryption;

            // now set fields not relevant to real transactions:
            fullConfig.cfg_manualEnabled = "0";
            fullConfig.cfg_addressprompt = "0";
            fullConfig.cfg_zipprompt = "0";
            fullConfig.cfg_cvv2prompt = "0";
            fullConfig.cfg_requireEncryption = cfg.cfg_requireEncryption;

            DeviceProcessTransaction(fullConfig, req, replyCallback, statusCallback, (bin) => { return iiasBINLookupCallback(); }, true);
        }

        /// <summary>
        /// All transaction overloads end here. The method runs the library call on the caller's
        /// thread, then delivers exactly one reply through replyCallback. An open form session is
        /// reported through the callback, not by an exception, and in that case the in-progress
        /// flag is never set.
        /// </summary>
        private void DeviceProcessTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, bool isIiasServerCheck)
        {
            if(_formProcess != null)
            {
                replyCallback(new DeviceTransactionReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Ongoing form process: can not process request."
                });

                return;
            }

            _transactionInProgress = true;

            obbebex915DLLBase.obbebex915ErrorType ret;
            DeviceTransactionReply reply = new DeviceTransactionReply();
            s.mbase.debug = this.debug;

            // Cleared before the library runs, so only a reply produced by this transaction can be
            // picked up below.
            LastTransactionReply = null;

            // EMV is chosen for "yes" in any case or for "1". For example, "YES" takes the EMV
            // path, while "true" or "0" take the FA path. The value must not be null.
            if (cfg.cfg_emvEnabled.ToLower() == "yes" || cfg.cfg_emvEnabled == "1")
            {
                s.mbase.invokeXPI = true;
                // The library gets TransactionReplyHandler instead of the caller's callback, so
                // its reply is stored and delivered by this method.
                ret = s.dll.obbebex915UtilityPerformEMVTransaction(cfg, req, TransactionReplyHandler, statusCallback, iiasCallback, isIiasServerCheck);
            }
            else
            {
                // On the FA path, XPI is switched off only for an MX library when invokeFA was set
                // from the ini file at connect; in every other case it is switched on.
                if (s.dll.LIB_TYPE == "MX" && s.mbase.invokeFA == true)
                {
                    s.mbase.invokeXPI = false;
                }
                else
                {
                    s.mbase.invokeXPI = true;
                }
                ret = s.dll.obbebex915UtilityPerformFATransaction(cfg, req, TransactionReplyHandler, statusCallback, iiasCallback, isIiasServerCheck);
            }

            // A failure with no stored reply builds an error from ret and getLastError. A stored
            // reply is always preferred. A success with nothing stored yields an empty reply from
            // getStoredReply.
            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                if (LastTransactionReply == null)
                {
                    reply = new DeviceTransactionReply();
                    reply.response = "Error";
                    reply.responsecode = "2";
                    reply.description = ret.ToString() + ": " + s.dll.getLastError();
                }
                else
                    reply = getStoredReply(); 
            }
            else
                reply = getStoredReply();

            // The flag is cleared before the callback runs, so the callback can start a form
            // session or another transaction.
            _transactionInProgress = false;

            replyCallback(reply);
        }

        /// <summary>
        /// Never returns null: if nothing was stored, an empty reply is created and also kept in
        /// LastTransactionReply.
        /// </summary>
        private DeviceTransactionReply getStoredReply()
        {
            if (LastTransactionReply == null)
                LastTransactionReply = new DeviceTransactionReply();

            return LastTransactionReply;
        }

        /// <summary>
        /// Handed to the library as its reply callback; it only records the reply, and
        /// DeviceProcessTransaction decides when to deliver it.
        /// </summary>
        private void TransactionReplyHandler(DeviceTransactionReply obj)
        {
            LastTransactionReply = obj;
        }

        /// <summary>
        /// Only a successful cancel clears the in-progress flag. A refused cancel answers with
        /// response "Fail" and code "1", unlike the "2" errors elsewhere.
        /// </summary>
        public DeviceTransactionCancelReply DeviceTransactionCancel()
        {
            DeviceTransactionCancelReply reply = new DeviceTransactionCancelReply();

            s.mbase.debug = this.debug;

            obbebex915DLLBase.obbebex915ErrorType ret = s.dll.obbebex915AttemptCancel();
            if (ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Success";
                reply.responsecode = "0";
                reply.description = "Transaction Cancelled";
                _transactionInProgress = false;
            }
            else
            {
                reply.response = "Fail";
                reply.responsecode = "1";
                reply.description = "Cannot cancel transaction at this time.";
            }
            return reply;
        }

        public DevicePassThroughReply DevicePassThrough(string command, Action<string> responseCallback)
        {
            s.mbase.debug = this.debug;

            // The command goes to the device as it is; the device's answer reaches
            // responseCallback once it arrives.
            DevicePassThroughReply reply = new DevicePassThroughReply();
            obbebex915DLLBase.obbebex915ErrorType ret = s.dll.obbebex915PassThrough(command);
            if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = s.mbase.errorAsVerbage(ret);
                return reply;
            }
            reply.response = "Success";
            reply.responsecode = "0";
            reply.description = "OK";
            if (responseCallback != null)
                System.Threading.Tasks.Task.Run(() => responseCallback(s.dll.obbebex915GetPassThroughReply()));
            return reply;
        }

        /// <summary>
        /// Success depends only on mbase.xpiVerified. The description joins model, application
        /// version, EMV kernel version and serial number with spaces.
        /// </summary>
        public DeviceCapabilitiesReply DeviceGetCapabilities()
        {
            s.mbase.debug = this.debug;
            // The terminal as it described itself at connect.
            obbebex915DLLBase.obbebex915IxdaraDeviceInfo info = s.dll.obbebex915GetDeviceVersionInfo();
            DeviceCapabilitiesReply reply = new DeviceCapabilitiesReply();
            reply.response = s.mbase.xpiVerified ? "Success" : "Error";
            reply.responsecode = s.mbase.xpiVerified ? "0" : "2";
            reply.description = s.mbase.xpiVerified ? info.deviceModel + " " + info.ApplicationVersion + " EMV " + info.EMVKernelVersion + " S/N " + info.SerialNumber : "Not connected";
            return reply;
        }

        /// <summary>
        /// Runs the Command nodes under /TaldeToTerminalConfig/IxdaRa/Commands in document order
        /// and reports through responseCallback. A null xml returns without any callback.
        /// statusCallback is called without a null check, and malformed XML makes LoadXml throw.
        /// </summary>
        public void DeviceConfigure(string xml, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
            DeviceDataReply reply = new DeviceDataReply();
            s.mbase.debug = this.debug;

            if (xml != null)
            {

                System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();

                //
                // The XML should already have been validated so we just read data out of it.
                // Step 1: Ixdara Commands
                xmldoc.LoadXml(xml);

                statusCallback("DeviceConfigure : Validating XML");

                System.Xml.XmlNode ixdaraSection = xmldoc.SelectSingleNode("/TaldeToTerminalConfig/IxdaRa");
                if (ixdaraSection != null)
                {
                    System.Xml.XmlNode commandSection = ixdaraSection.SelectSingleNode("Commands");
                    if (commandSection != null)
                    {
                        System.Xml.XmlNodeList commandList = commandSection.SelectNodes("Command");
                        if (commandList.Count > 0)
                        {
                            for (int i = 0; i < commandList.Count; i++)
                            {
                                // Every Command must carry an action attribute; the comparisons
                                // below are case-sensitive.
                                string act = commandList[i].Attributes["action"].Value;
                                if (act == "Send")
                                {
                                    string full = commandList[i].InnerText;
                                    // The inner text is read as hex pairs, so "0A1B" becomes the
                                    // bytes 0x0A and 0x1B. An odd length makes Substring throw on
                                    // the last character, and non-hex text makes the parse throw.
                                    byte[] data = new byte[full.Length / 2];
                                    int a = 0;
                                    for (int j = 0; j < full.Length; j += 2)
                                    {
                                        string bv = full.Substring(j, 2);
                                        data[a++] = Convert.ToByte(int.Parse(bv, System.Globalization.NumberStyles.AllowHexSpecifier));
                                    }
                                    // Processing stops at the first failed send. The number in the
                                    // text is 1-based, so a failure on the third node reads "#3".
                                    obbebex915DLLBase.obbebex915ErrorType sendStatus = s.dcommands.Send_Data_Then_Handle_Error(data);
                                    if (sendStatus != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                                    {
                                        reply.response = "Error";
                                        reply.responsecode = "2";
                                        reply.description = "Error Sending Command #" + (i + 1) + ", Error=" + s.mbase.errorAsVerbage(sendStatus);

                                        if (responseCallback != null)
                                        {
                                            responseCallback(reply);
                                        }

                                        return;
                                    }
                                }
                                else
                                {
                                    // Reboot ends processing, even when more commands follow. Only
                                    // an MX library is restarted, and the reply is Success in
                                    // every case.
                                    if (act == "Reboot")
                                    {
                                        if (s.dll.LIB_TYPE == "MX")
                                        {
                                            obbebex915DLLBase.obbebex915ErrorType ret = s.dll.obbebex915DoRestart();
                                        }
                                        reply.response = "Success";
                                        reply.responsecode = "0";
                                        reply.description = "OK";

                                        if (responseCallback != null)
                                        {
                                            responseCallback(reply);
                                        }

                                        return;
                                    }
                                    else
                                    {
                                        // Any other action, including "send" in lower case, is
                                        // rejected with the node's 1-based number.
                                        reply.response = "Error";
                                        reply.responsecode = "2";
                                        reply.description = "Error On Command #" + (i + 1) + ", Invalid Command";

                                        if (responseCallback != null)
                                        {
                                            responseCallback(reply);
                                        }

                                        return;
                                    }
                                }
                            }

                            // Reached only after every node was sent successfully.
                            reply.response = "Success";
                            reply.responsecode = "0";
                            reply.description = "OK";

                            if (responseCallback != null)
                            {
                                responseCallback(reply);
                            }
                        }
                        else
                        {
                            // A Commands section exists but holds no Command nodes.
                            reply.response = "Error";
                            reply.responsecode = "2";
                            reply.description = "Error, No Commands Found";

                            if (responseCallback != null)
                            {
                                responseCallback(reply);
                            }
                        }
                    }
                    else
                    {
                        reply.response = "Error";
                        reply.responsecode = "2";
                        reply.description = "Error, No Commands Section Found";

                        if (responseCallback != null)
                        {
                            responseCallback(reply);
                        }
                    }
                }
                else
                {
                    reply.response = "Error";
                    reply.responsecode = "2";
                    reply.description = "Error, No Ixdara Section Found";

                    if (responseCallback != null)
                    {
                        responseCallback(reply);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the package to a fixed temp file name, replacing any earlier one, and hands it to
        /// the library. Every exception (no serial link, a null array, a file error) is turned into
        /// DOWNLOAD_ERROR. The message is stored in errorVerbage, so getLastError reports it in the
        /// reply.
        /// </summary>
        public void DeviceDownload(byte[] data, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
            s.mbase.debug = this.debug;

            // The package is handed to the terminal's downloader as a file (serial links only).
            DeviceDataReply reply = new DeviceDataReply();
            obbebex915DLLBase.obbebex915ErrorType ret;
            try
            {
                // The terminal's downloader (DDL.EXE) takes over the COM port, so a TCP link has
                // none to lend it.
                if (_connectRequest == null || _connectRequest.connectiontype.ToLower() != "serial")
                    throw new NotSupportedException("Download needs a serial connection.");
                string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IxdaRaDownload.tgz");
                System.IO.File.WriteAllBytes(file, data);
                if (statusCallback != null)
                    statusCallback("Downloading " + data.Length + " bytes");
                ret = s.dll.obbebex915DoDownloadTGZFile(_connectRequest, file);
            }
            catch (Exception ex)
            {
                ret = obbebex915DLLBase.obbebex915ErrorType.DOWNLOAD_ERROR;
                s.dll.errorVerbage = ex.Message;
            }
            // The reply is built from the final ret in all cases, so responseCallback gets exactly
            // one reply whether the try block finished or threw.
            reply.response = ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS ? "Success" : "Error";
            reply.responsecode = ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS ? "0" : "2";
            reply.description = ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS ? "OK" : s.dll.getLastError();
            if (responseCallback != null)
                responseCallback(reply);
        }

        /// <summary>
        /// The terminal reads the card only once the amount is known, so there is no amount to
        /// defer: the request is logged and nothing is sent.
        /// </summary>
        public void DeviceSetDeferredAmount(DeviceDeferredAmountRequest deferredAmount)
        {
            // A null request is logged without an amount, and nothing reaches the device.
            s.cC.Log("DeviceSetDeferredAmount: not supported by IxdaRa" + (deferredAmount == null ? "" : ", amount " + deferredAmount.amount));
        }

        /// <summary>
        /// Closes the link when the host drops this adapter.
        /// </summary>
        public void Dispose()
        {
            // Only de-initializes the library; the port, the form session and the in-progress flag
            // are left as they are.
            s.dll.obbebex915DoDeInitialize();
        }

        /// <summary>
        /// Reset and Reboot report success as upper-case "SUCCESS", unlike the "Success" used by
        /// the other methods.
        /// </summary>
        public DeviceResetReply Reset()
        {
            DeviceResetReply reply = new DeviceResetReply();
            obbebex915DLLBase.obbebex915ErrorType ret = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            s.mbase.debug = this.debug;

            if (s.dll.LIB_TYPE != "MX")
            {
                // Non-MX path: sends S0000, waits a fixed two seconds whatever the result, then
                // resets through the library only if the send succeeded.
                ret = s.sph.SendAndWait("S0000", "");
                Thread.Sleep(2000);
                if (ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                    ret = s.dll.obbebex915DoReset();

                if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    reply.response = "Error";
                    reply.responsecode = "2";
                    reply.description = "Cannot reset device: " + Converters.FromEnumToString(ret);
                }
                else {
                    reply.response = "SUCCESS";
                    reply.responsecode = "0";
                    reply.description = "OK";
                }
            }
            else
            {
                // MX path: resets through the library, then sends XRSTAPP. The XRSTAPP result
                // decides which reply is returned last.
                ret = s.dll.obbebex915DoReset();

                if (ret != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    reply.response = "Error";
                    reply.responsecode = "2";
                    reply.description = "Cannot reset device: " + Converters.FromEnumToString(ret);
                }

                s.mbase.PrepBufferData();
                ret = s.sph.SendAndWait("XRSTAPP", "");

                if (ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    reply.response = "SUCCESS";
                    reply.responsecode = "0";
                    reply.description = "OK";
                }
                else
                {
                    reply.response = "Error";
                    reply.responsecode = "2";
                    reply.description = "Cannot restart FormAgent: " + Converters.FromEnumToString(ret);
                }
            }
            return reply;
        }

        /// <summary>
        /// Only an MX library can be rebooted; any other type gets code "2" with "Unsupported"
        /// without contacting the device.
        /// </summary>
        public DeviceRebootReply Reboot()
        {
            DeviceRebootReply reply = new DeviceRebootReply();
            s.mbase.debug = this.debug;

            if (s.dll.LIB_TYPE == "MX")
            {
                obbebex915DLLBase.obbebex915ErrorType ret = s.dll.obbebex915DoRestart();
                if (ret == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    reply.response = "SUCCESS";
                    reply.responsecode = "0";
                    reply.description = "OK";
                }
                else
                {
                    reply.response = "Error";
                    reply.responsecode = "2";
                    reply.description = "Cannot reboot device: " + Converters.FromEnumToString(ret);
                }
            }
            else
            {
                reply.response = "Error";
                reply.responsecode = "2";
                reply.description = "Unsupported";
            }
            return reply;
        }


        /// <summary>
        /// Throws while a transaction runs. The first start creates a FormProcess with the model
        /// from mbase.deviceInfo, the logging callback and the shared bag. Later starts reuse it,
        /// and a null callback there keeps the previous one.
        /// </summary>
        public void DeviceProcessFormStart(DeviceFormRequest formRequest, Action<DeviceFormReplyBase> formCallback)
        {
            if (_transactionInProgress)
            {
                throw new System.InvalidOperationException("Ongoing transaction: can not process request.");
            }

            if (_formProcess == null)
            {
                _formProcess = new FormProcess(this.s.mbase.deviceInfo.deviceModel, loggingCallback);
                _formProcess.Obbebex915 = s;
                _formProcess.ClientFormCallback = formCallback;
            }
            else if (formCallback != null)
            {
                _formProcess.ClientFormCallback = formCallback;
            }

            _formProcess.Start(formRequest);
        }

        /// <summary>
        /// Valid only between DeviceProcessFormStart and DeviceProcessFormEnd, and never while a
        /// transaction runs.
        /// </summary>
        public void DeviceProcessFormUpdate(DeviceFormRequest formRequest)
        {
            s.mbase.debug = this.debug;

            if (_transactionInProgress)
            {
                throw new System.InvalidOperationException("Ongoing transaction: can not process request.");
            }

            if (_formProcess == null)
            {
                throw new System.InvalidOperationException("No ongoing form process: can not process request.");
            }

            _formProcess.Update(formRequest);
        }

        /// <summary>
        /// Has the same preconditions as DeviceProcessFormUpdate and passes one line item to the
        /// open form session.
        /// </summary>
        public void DeviceProcessFormLineItem(DeviceFormLineItemRequest formLineItemRequest)
        {
            s.mbase.debug = this.debug;

            if (_transactionInProgress)
            {
                throw new System.InvalidOperationException("Ongoing transaction: can not process request.");
            }

            if (_formProcess == null)
            {
                throw new System.InvalidOperationException("No ongoing form process: can not process request.");
            }

            _formProcess.LineItem(formLineItemRequest);
        }

        /// <summary>
        /// After FormProcess.End the field is cleared, which ends the session and lets transactions
        /// run again; the next start creates a new FormProcess.
        /// </summary>
        public void DeviceProcessFormEnd()
        {
            s.mbase.debug = this.debug;

            if (_transactionInProgress)
            {
                throw new System.InvalidOperationException("Ongoing transaction: can not process request.");
            }

            if (_formProcess == null)
            {
                throw new System.InvalidOperationException("No ongoing form process: can not process request.");
            }

            _formProcess.End();
            _formProcess = null;
        }
    }
}
