/*
 * Holds the device session state and the request helpers that a higher-level wrapper uses to drive
 * a card terminal over a serial port or a TCP link. Callers run setupParms first, then Initialize,
 * then PortOpen; SetDeviceVersionInfo then fills dll.LIB_TYPE and dll.MODEL_NO, which SetFormArray
 * and the MX-only form methods test. Most requests go through sph.SendAndWait and then block in
 * one of the GetExisting... polling loops. Those loops wait on counters in mglobals, stop when the
 * shared cancelled flag is set or the 60-second NoUserData timer fires, and send a transaction
 * reset after a cancel. Error text is left in dll.errorVerbage, read from the Description
 * attribute of the returned enum value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace GalreRo
{
    /// <summary>
    /// For supporting GalreRo class only.  Do not use.  Basic functions and data.
    /// </summary>
    public class msgBase
    {
        /// <summary>
        /// Working copies of the caller's settings. Initialize copies only chosen fields into them,
        /// and VerifyLibrary writes FAVersion and encryptType into the hardware config.
        /// </summary>
        internal obbebex915DLLBase.obbebex915DLLConfig		obbebex915DLLCfg 		= new obbebex915DLLBase.obbebex915DLLConfig();
        internal obbebex915DLLBase.obbebex915HardwareConfig	obbebex915hardwareCfg 	= new obbebex915DLLBase.obbebex915HardwareConfig();
        internal obbebex915DLLBase.obbebex915EMVConfig		obbebex915EMVCfg		= new obbebex915DLLBase.obbebex915EMVConfig();
        /// <summary>
        /// Replaced by the result of parseS95Reply each time SetDeviceVersionInfo gets a usable S95
        /// reply.
        /// </summary>
        internal obbebex915DLLBase.obbebex915IxdaraDeviceInfo deviceInfo = new obbebex915DLLBase.obbebex915IxdaraDeviceInfo();

        /// <summary>
        /// Link object used whenever sph.usecommobject is true: by the TCP path always, and by the
        /// serial path only when that flag is already set. PortClose checks the same flag to pick
        /// CloseComm over commPort.Close.
        /// </summary>
        internal GarveVan.ComObj comobj = new GarveVan.ComObj();
        /// <summary>
        /// Form names used by the form-validation and display flows. SetFormArray fills it from
        /// caller values or model defaults, and VerifyLibrary checks nine of its entries on the
        /// device.
        /// </summary>
        internal obbebex915DLLBase.obbebex915TransactionFormArray xactFormData = new obbebex915DLLBase.obbebex915TransactionFormArray();

        /// <summary>
        /// Set by Initialize and cleared by DeInitialize and by a successful PortClose. PortOpen
        /// refuses to run while it is false, so a close-then-reopen needs Initialize again, or the
        /// flag restored as DownloadTGZFile does.
        /// </summary>
        internal bool isInitialized		= false;
        internal bool isPortOpen		= false;
        /// <summary>
        /// True only after a TCP open succeeds; every close path and DeInitialize clear it. A
        /// serial open never sets it.
        /// </summary>
        internal bool isPortTCPWithPrefixBytes = false;
        /// <summary>
        /// Cached result of VerifyLibrary, so later calls return at once. Initialize, DeInitialize
        /// and a failed validateForm clear it.
        /// </summary>
        internal bool libraryVerified	= false;
        internal bool xpiVerified		= false;
        /// <summary>
        /// Cleared to empty strings by Initialize and DeInitialize. GetCardCategory passes
        /// track2Flag to ParseCardBytes as the track selector, so its value decides which track
        /// text is read.
        /// </summary>
        internal string track1Flag		= "";
        internal string track2Flag		= "";
        internal string track3Flag		= "";
        internal string manualEntryFlag = String.Empty;

        internal string manualExpriryFalg = "";//P2PE
        internal string CVVFlag = "";//P2PE

        internal bool swipedC30			= false;

        internal bool iiascalled = false;

        /// <summary>
        /// Shared no-input watchdog with a 60000 ms (60 s) interval. The wait loops enable it on
        /// entry and disable it on exit. Its Elapsed handler is attached only when Initialize
        /// builds a fresh timer.
        /// </summary>
        System.Timers.Timer NoUserData = new System.Timers.Timer(60000);
        /// <summary>
        /// Raised by NoUserResponse when the watchdog elapses, and cleared after each wait loop so
        /// the next wait starts fresh.
        /// </summary>
        bool userTimeout = false;

        /// <summary>
        /// When set, every GetExisting... wait returns null at once or stops polling, and a
        /// TransactionReset is sent. obbebex915AppTransactionReplyCallback clears it together with
        /// outForProcessing.
        /// </summary>
        internal bool cancelled = false;
        internal bool outForProcessing = false;
        internal bool hasProcessed = false;
        internal bool invokeFA = false;
        internal bool invokeXPI = false;

        /// <summary>
        /// Default endpoints. Initialize always overwrites both from its config, while
        /// UpdateInternalURLs overwrites each one only when the new value is not blank.
        /// </summary>
        internal string statsURL = "https://stats.northwind.example";
        internal string transURL = "https://trans.northwind.example";

        internal bool debug = false;

        /// <summary>
        /// Passed in by Initialize or UpdateInternalURLs. Both of them overwrite it each time, so
        /// passing null clears any earlier proxy.
        /// </summary>
        internal System.Net.IWebProxy Proxy = null;
        internal bool UsePreconfigProxy = false;

        /// <summary>
        /// Status sink set by Initialize. obbebex915AppShowDataCallback forwards messages to it
        /// only while debug is true.
        /// </summary>
        Action<string>				showData = null;
        /// <summary>
        /// Reply sink set through SetTransactionCallback. It is invoked by
        /// obbebex915AppTransactionReplyCallback, which both the cancel path and
        /// TransactionCallback use.
        /// </summary>
        Action<NorlaZa.DeviceTransactionReply>		showTransaction = null;

        internal Action<Byte[]> _formAgentEventHandler = null;

        /// <summary>
        /// Bundle of the cooperating objects. It is null until setupParms runs, and every accessor
        /// property below reads through it.
        /// </summary>
        FenviLin.SharedUnits shared;
        /// <summary>
        /// Each property reads the shared bundle on every access. Any member that touches these
        /// before setupParms has run therefore throws a NullReferenceException. mbase is the
        /// msgBase held in the bundle, and most state below is read and written through it.
        /// </summary>
        msgGlobals mglobals { get { return shared.mglobals; } }
        transaction trans { get { return shared.transact; } }
        serialPortHandler sph { get { return shared.sph; } }
        obbebex915DLLBase dll { get { return shared.dll; } }
        EMV emv { get { return shared.emv; } }
        msgBase mbase { get { return shared.mbase; } }
        commonCode cC { get { return shared.cC; } }

        /// <summary>
        /// Must be the first call on this object, because every helper property resolves through
        /// the bundle stored here.
        /// </summary>
        public void setupParms(FenviLin.SharedUnits s)
        {
            this.shared = s;
        }

        /// <summary>
        /// The debug flag, the proxy choice and the proxy are always overwritten. A URL argument
        /// that is null, empty or whitespace keeps the current URL; for example, passing "" for
        /// transURL leaves the earlier transURL in place.
        /// </summary>
        internal void UpdateInternalURLs(bool debug, string statsURL, string transURL, bool usePreconfigProxy = false, System.Net.IWebProxy proxy = null)
        {
            mbase.debug = debug;

            if (! String.IsNullOrWhiteSpace(statsURL))
                mbase.statsURL = statsURL;

            if (! String.IsNullOrWhiteSpace(transURL))
                mbase.transURL = transURL;

            mbase.UsePreconfigProxy = usePreconfigProxy;
            mbase.Proxy = proxy;
        }

        /// <summary>
        /// Validates the arguments, copies the configuration into the shared state and resets the
        /// per-session flags. It must run before PortOpen, whose first check is isInitialized. A
        /// second call while already initialized returns SUCCESS and applies none of the new
        /// settings.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType Initialize
				   (obbebex915DLLBase.obbebex915DLLConfig Dconfig, 
					obbebex915DLLBase.obbebex915EMVConfig Econfig,
					Action<string> cbStatus)
		{
			obbebex915DLLBase.obbebex915ErrorType	result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

			cC.Log("Executing <DoInitialize>");
            
			// Returning before any check means a repeat call cannot replace the callback, URLs or
			// EMV settings until DeInitialize or a successful PortClose has cleared the flag.
			if ( mbase.isInitialized )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
				dll.errorVerbage = mbase.errorAsVerbage(result);
				return result;
			}

			// The status callback is required. A null one fails with INITIALIZATION_ERROR before
			// any state changes.
			if ( cbStatus == null )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.INITIALIZATION_ERROR;
				dll.errorVerbage = mbase.errorAsVerbage(result)+" (<status callback> parameter missing or null)";
				return result;
			}
			// The accepted range is 60 to 180 seconds, both ends included: 60 and 180 pass, while
			// 59 and 181 return BAD_TIMEOUT_INIT.
			if ( Dconfig.messageTimeoutSeconds<60 || Dconfig.messageTimeoutSeconds>180 )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.BAD_TIMEOUT_INIT;
				dll.errorVerbage = mbase.errorAsVerbage(result)+" (<message timeout> parameter invalid value)";
				return result;
			}

			// Only the timeout comes from the caller. The language and currency fields are fixed
			// strings here, whatever Dconfig holds.
			obbebex915DLLCfg.messageTimeoutSeconds	= Dconfig.messageTimeoutSeconds;
            obbebex915DLLCfg.languageBase           = "31h";
            obbebex915DLLCfg.currencyCode           = "08h40h";

			mbase.debug					= Dconfig.debug;
			// Unlike UpdateInternalURLs, these copies are unconditional, so a blank URL in Dconfig
			// replaces the default.
			mbase.transURL				= Dconfig.transURL;
			mbase.statsURL              = Dconfig.statsURL;
            mbase.UsePreconfigProxy = Dconfig.UsePreconfigProxy;
            mbase.Proxy = Dconfig.Proxy;
			mbase.showData				= cbStatus;

			obbebex915EMVCfg.merchantType			= Econfig.merchantType;
			obbebex915EMVCfg.displayAmount			= Econfig.displayAmount;
			obbebex915EMVCfg.displayCard			= Econfig.displayCard;
			obbebex915EMVCfg.displayExpired			= Econfig.displayExpired;
			obbebex915EMVCfg.displayPINTry			= Econfig.displayPINTry;
			obbebex915EMVCfg.EMVMinimumTagList		= Econfig.EMVMinimumTagList;
			obbebex915EMVCfg.EMVRequiredTagList		= Econfig.EMVRequiredTagList;

			//Initialize globals
			mbase.isInitialized		= true;
			// These flag resets let a fresh session start without card, track or verification
			// state left over from an earlier one.
			libraryVerified		= false;
			mbase.xpiVerified	= false;
			mbase.track1Flag		= "";
			mbase.track2Flag		= "";
			mbase.track3Flag		= "";
			mbase.manualEntryFlag	= string.Empty;
			mbase.swipedC30		= false;
			userTimeout				= false;
			mbase.invokeFA			= false;
            mbase.iiascalled = false;

			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

			dll.errorVerbage = mbase.errorAsVerbage(result);

			// A new timer is built with the handler attached, which replaces the field-initialized
			// one. Removing the handler before adding it keeps NoUserResponse from being attached
			// twice on this instance. Enabled is left false so the watchdog only runs inside the
			// wait loops.
			NoUserData = new System.Timers.Timer(60000);
			NoUserData.Elapsed -= (NoUserResponse);
			NoUserData.Elapsed += (NoUserResponse);

			NoUserData.Enabled = false;
			userTimeout = false;

			
			return result;
        }

        /// <summary>
        /// Closes an open port first, then clears the session flags. The result is SUCCESS in every
        /// case, even when the close itself fails.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType DeInitialize()
        {
            if (mbase.isInitialized)
            {
                // PortClose also clears isInitialized on success. The unconditional clear below
                // covers the case where the close fails or was not needed.
                if (mbase.isPortOpen)
                    mbase.PortClose();
            }

            mbase.isInitialized = false;

            libraryVerified = false;
            mbase.xpiVerified = false;

            mbase.track1Flag = "";
            mbase.track2Flag = "";
            mbase.track3Flag = "";
            mbase.manualEntryFlag = string.Empty;
            mbase.swipedC30 = false;
            userTimeout = false;
            mbase.invokeFA = false;

            // The prefix-byte flag is cleared here as well, so it cannot outlive the TCP link that
            // set it.
            mbase.isPortTCPWithPrefixBytes = false;

            mbase.iiascalled = false;

            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        internal void SetInvokeFA(bool value)
        {
            mbase.invokeFA = value;
        }

        internal void SetInvokeXPI(bool value)
        {
            mbase.invokeXPI = value;
        }

        internal void SetTransactionCallback(Action<NorlaZa.DeviceTransactionReply> cbReply)
        {
            mbase.showTransaction = cbReply;
        }

        /// <summary>
        /// Each entry takes the caller's value unless that value is null, empty or whitespace, in
        /// which case a model-specific default name is used. Only the two model numbers tested here
        /// are handled; for any other dll.MODEL_NO, including one not yet set by parseS95Reply,
        /// xactFormData is left as it was.
        /// </summary>
        public void SetFormArray(obbebex915DLLBase.obbebex915TransactionFormArray formArray)
        {
            if (dll.MODEL_NO == "MX915")
            {
                // A caller value of "  " counts as blank and gets the default, while "MYFORM" is
                // kept as given.
                xactFormData.swipeCardForm = !String.IsNullOrWhiteSpace(formArray.swipeCardForm) ? formArray.swipeCardForm : "915_OBBEBEX_FASLIDECARD";
                xactFormData.creditDebitForm = !String.IsNullOrWhiteSpace(formArray.creditDebitForm) ? formArray.creditDebitForm : "915_OBBEBEX_FACD";
                xactFormData.enterPINForm = !String.IsNullOrWhiteSpace(formArray.enterPINForm) ? formArray.enterPINForm : "915_OBBEBEX_FAGETPIN";
                xactFormData.cashBackForm = !String.IsNullOrWhiteSpace(formArray.cashBackForm) ? formArray.cashBackForm : "915_OBBEBEX_FACBYN";
                xactFormData.cashbackAmountForm = !String.IsNullOrWhiteSpace(formArray.cashbackAmountForm) ? formArray.cashbackAmountForm : "915_OBBEBEX_FACBAMT";
                xactFormData.tipAmountForm = !String.IsNullOrWhiteSpace(formArray.tipAmountForm) ? formArray.tipAmountForm : "915_OBBEBEX_FATIPYN";
                xactFormData.totalAmountForm = !String.IsNullOrWhiteSpace(formArray.totalAmountForm) ? formArray.totalAmountForm : "915_OBBEBEX_FATOTYN";
                xactFormData.getTipAmountForm = !String.IsNullOrWhiteSpace(formArray.getTipAmountForm) ? formArray.getTipAmountForm : "915_OBBEBEX_FAAMOUNT";
                xactFormData.processingForm = !String.IsNullOrWhiteSpace(formArray.processingForm) ? formArray.processingForm : "915_OBBEBEX_FAPROC";
                xactFormData.cancelledForm = !String.IsNullOrWhiteSpace(formArray.cancelledForm) ? formArray.cancelledForm : "915_OBBEBEX_FAUSERCAN";
                xactFormData.thankForm = !String.IsNullOrWhiteSpace(formArray.thankForm) ? formArray.thankForm : "915_OBBEBEX_FATHANK";
                xactFormData.signatureForm = !String.IsNullOrWhiteSpace(formArray.signatureForm) ? formArray.signatureForm : "915_OBBEBEX_FASIGN";
                xactFormData.welcomeForm = !String.IsNullOrWhiteSpace(formArray.welcomeForm) ? formArray.welcomeForm : "915_OBBEBEX_FAWELCOME";
                xactFormData.messageForm = !String.IsNullOrWhiteSpace(formArray.messageForm) ? formArray.messageForm : "915_OBBEBEX_MESSAGE";
                xactFormData.PromptForm = !String.IsNullOrWhiteSpace(formArray.PromptForm) ? formArray.PromptForm : "915_OBBEBEX_FAPROMPT";
            }
            else if (dll.MODEL_NO == "MX925")
            {
                xactFormData.swipeCardForm = !String.IsNullOrWhiteSpace(formArray.swipeCardForm) ? formArray.swipeCardForm : "925_OBBEBEX_FASLIDECARD";
                xactFormData.creditDebitForm = !String.IsNullOrWhiteSpace(formArray.creditDebitForm) ? formArray.creditDebitForm : "925_OBBEBEX_FACD";
                xactFormData.enterPINForm = !String.IsNullOrWhiteSpace(formArray.enterPINForm) ? formArray.enterPINForm : "925_OBBEBEX_FAGETPIN";
                xactFormData.cashBackForm = !String.IsNullOrWhiteSpace(formArray.cashBackForm) ? formArray.cashBackForm : "925_OBBEBEX_FACBYN";
                xactFormData.cashbackAmountForm = !String.IsNullOrWhiteSpace(formArray.cashbackAmountForm) ? formArray.cashbackAmountForm : "925_OBBEBEX_FACBAMT";
                xactFormData.tipAmountForm = !String.IsNullOrWhiteSpace(formArray.tipAmountForm) ? formArray.tipAmountForm : "925_OBBEBEX_FATIPYN";
                xactFormData.getTipAmountForm = !String.IsNullOrWhiteSpace(formArray.getTipAmountForm) ? formArray.getTipAmountForm : "925_OBBEBEX_FAAMOUNT";
                xactFormData.totalAmountForm = !String.IsNullOrWhiteSpace(formArray.totalAmountForm) ? formArray.totalAmountForm : "925_OBBEBEX_FATOTYN";
                xactFormData.processingForm = !String.IsNullOrWhiteSpace(formArray.processingForm) ? formArray.processingForm : "925_OBBEBEX_FAPROC";
                xactFormData.cancelledForm = !String.IsNullOrWhiteSpace(formArray.cancelledForm) ? formArray.cancelledForm : "925_OBBEBEX_FAUSERCAN";
                xactFormData.thankForm = !String.IsNullOrWhiteSpace(formArray.thankForm) ? formArray.thankForm : "925_OBBEBEX_FATHANK";
                xactFormData.signatureForm = !String.IsNullOrWhiteSpace(formArray.signatureForm) ? formArray.signatureForm : "925_OBBEBEX_FASIGN";
                xactFormData.welcomeForm = !String.IsNullOrWhiteSpace(formArray.welcomeForm) ? formArray.welcomeForm : "925_OBBEBEX_FAWELCOME";
                xactFormData.messageForm = !String.IsNullOrWhiteSpace(formArray.messageForm) ? formArray.messageForm : "925_OBBEBEX_MESSAGE";
                xactFormData.PromptForm = !String.IsNullOrWhiteSpace(formArray.PromptForm) ? formArray.PromptForm : "925_OBBEBEX_FAPROMPT";
            }
        }

		/// <summary>
		/// Elapsed handler for the watchdog. It only raises userTimeout, and the polling loop that
		/// sees the flag does the cleanup.
		/// </summary>
		private void NoUserResponse(object sender, ElapsedEventArgs e)
		{
			userTimeout = true;
		}

        /// <summary>
        /// Turns a string of hex digit pairs into the characters they encode. Characters are read
        /// two at a time and stop two short of the end. For example, "414243" gives x = 4, so pairs
        /// 0 and 2 are converted and the result is "AB". An empty input returns an empty string,
        /// and a non-hex pair makes Convert.ToUInt32 throw.
        /// </summary>
        internal string AsciiBCDtoASCII(string bcd)
        {
            string output = string.Empty;
            string temp = string.Empty;
            int x = bcd.Length - 2;

            if (bcd == string.Empty)
                return string.Empty;

            for (int i = 0; i < x; i += 2)
            {
                temp = bcd[i].ToString();
                temp += bcd[i + 1].ToString();
                output += Convert.ToChar(Convert.ToUInt32(temp.Substring(0, 2), 16)).ToString();
            }
            return output;
        }

		#region Port Control (Open, Close)

		/// <summary>
		/// Checks the session and the request, then opens either a serial port (directly or through
		/// comobj) or a TCP link through comobj, and marks isPortOpen on success. A port that is
		/// already open returns SUCCESS without reopening. Any exception thrown inside the try
		/// block is turned into PORT_OPEN_FAILURE.
		/// </summary>
		internal obbebex915DLLBase.obbebex915ErrorType PortOpen(NorlaZa.DeviceConnectRequest req)
		{
			obbebex915DLLBase.obbebex915ErrorType	result;

			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

			cC.LogHeader(Environment.NewLine+Environment.NewLine+"LOG STARTED "+DateTime.Now+Environment.NewLine);
			cC.Log("Executing <DoPortOpen>");

			// This reads this instance's own isInitialized field, while later checks go through
			// mbase.
			if ( !isInitialized )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.NO_INIT;
				dll.errorVerbage = mbase.errorAsVerbage(result)+" Please initialize before attempting to access port.";
				return result;
			}

			if ( mbase.isPortOpen )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
				dll.errorVerbage = mbase.errorAsVerbage(result);
				return result;
			}

			if ( req == null )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.INITIALIZATION_ERROR;
				dll.errorVerbage = mbase.errorAsVerbage(result)+" (Connect parameter missing or null)";
				return result;
			}

			// The serial checks run before the try block. The name must be non-empty, start with
			// "COM" and carry a number from 1 to 128.
			if (req.connectiontype.ToLower() == "serial") 
			{
				if (req.commport == null || req.commport == string.Empty)
				{
					result = obbebex915DLLBase.obbebex915ErrorType.BAD_COMMS_INIT;
					dll.errorVerbage = mbase.errorAsVerbage(result)+" (<portname> parameter missing or null)";
					return result;
				}
				if (req.commport.StartsWith("COM") == false)
				{
					result = obbebex915DLLBase.obbebex915ErrorType.BAD_COMMS_INIT;
					dll.errorVerbage = mbase.errorAsVerbage(result)+" (<portname> parameter invalid value)";
					return result;
				}
				// "COM" alone fails the length test, and the short-circuit keeps Convert.ToInt32
				// from running on it. "COM7" parses to 7 and passes, while "COM0" and "COM129" are
				// rejected. A non-numeric suffix such as "COMX" makes Convert.ToInt32 throw here,
				// outside the try block, so the exception reaches the caller.
				if (req.commport.Length < 4 || Convert.ToInt32(req.commport.Substring(3)) < 1 || Convert.ToInt32(req.commport.Substring(3)) > 128)
				{
					result = obbebex915DLLBase.obbebex915ErrorType.BAD_COMMS_INIT;
					dll.errorVerbage = mbase.errorAsVerbage(result)+" (<portnumber> parameter invalid value)";
					return result;
				}
			}

			try
			{
				bool openResult;

				if (req.connectiontype.ToLower() == "serial") 
				{
                    // With the comm object, the port number is passed as an integer taken from
                    // after "COM", and received data goes to sph.CommDataHandler instead of the
                    // SerialPort event.
                    if (sph.usecommobject)
                    {
                        GarveVan.Cfg_COM configCOM = new GarveVan.Cfg_COM();
                        configCOM.ComPort = Convert.ToInt32(req.commport.Substring(3));
                        configCOM.BaudRate = req.baudrate;
                        configCOM.DataBits = req.databits;
                        // The stop-bits value is cast straight to the StopBits enum here, unlike
                        // the SerialPort branch, which maps 0 and 1 to One, 2 to Two and anything
                        // else to One.
                        configCOM.StopBits = (StopBits)req.stopbits;

                        // Parity is lowercased first, so "ODD" and "odd" both give Parity.Odd. Any
                        // value other than odd or even gives Parity.None.
                        req.parity = req.parity.ToLower();
                        if (req.parity == "odd") configCOM.Parity = Parity.Odd;
                        else if (req.parity == "even") configCOM.Parity = Parity.Even;
                        else configCOM.Parity = Parity.None;

                        // Flow control is compared without lowercasing. "hardware" selects RTS
                        // handshaking and "xonxoff" or "xon/xoff" select XOnXOff, but "Hardware"
                        // falls through to Handshake.None.
                        if (req.flowcontrol == "hardware") configCOM.Handshake = Handshake.RequestToSend;
                        else if (req.flowcontrol == "xonxoff" || req.flowcontrol == "xon/xoff") configCOM.Handshake = Handshake.XOnXOff;
                        else configCOM.Handshake = Handshake.None;

                        configCOM.DataReceivedCallback = sph.CommDataHandler;

                        openResult = comobj.OpenComm(configCOM);
                    }
                    else
                    {
                        // The SerialPort branch sets up sph.commPort in place, using the same
                        // parity and flow-control rules as the comm-object branch.
                        sph.commPort.PortName = req.commport;
                        sph.commPort.BaudRate = req.baudrate;
                        sph.commPort.DataBits = req.databits;

                        switch (req.stopbits)
                        {
                            case 0:
                            case 1:
                                sph.commPort.StopBits = StopBits.One;
                                break;
                            case 2:
                                sph.commPort.StopBits = StopBits.Two;
                                break;
                            default:
                                sph.commPort.StopBits = StopBits.One;
                                break;
                        }
                        req.parity = req.parity.ToLower();
                        if (req.parity == "odd") sph.commPort.Parity = Parity.Odd;
                        else if (req.parity == "even") sph.commPort.Parity = Parity.Even;
                        else sph.commPort.Parity = Parity.None;

                        if (req.flowcontrol == "hardware") sph.commPort.Handshake = Handshake.RequestToSend;
                        else if (req.flowcontrol == "xonxoff" || req.flowcontrol == "xon/xoff") sph.commPort.Handshake = Handshake.XOnXOff;
                        else sph.commPort.Handshake = Handshake.None;

                        // The DataReceived handler is removed before it is added, so reopening the
                        // same port after a close does not leave two handlers delivering every
                        // byte twice.
                        sph.commPort.Open();
                        sph.commPort.DataReceived -= (sph.SerialDataHandler);
                        sph.commPort.DataReceived += (sph.SerialDataHandler);

                        openResult = true;
                    }

                    // The direct SerialPort branch sets openResult to true only after Open
                    // returns; an Open failure throws instead and is caught below as
                    // PORT_OPEN_FAILURE.
                    if (openResult)
					{
						mbase.isPortOpen	= true;
						result			= obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
					}
					else
					{
						result			= obbebex915DLLBase.obbebex915ErrorType.BAD_COMMS_INIT;
					}
					dll.errorVerbage = mbase.errorAsVerbage(result);
                    return result;
				}
                else if (req.connectiontype.ToLower() == "tcpip" || req.connectiontype.ToLower() == "tcp/ip")
                {
                    // TCP always goes through comobj, with received data delivered to
                    // sph.CommDataHandler.
                    GarveVan.Cfg_TCP config = new GarveVan.Cfg_TCP();
                    config.RemoteIP = req.ip;
                    config.RemotePort = req.port;
                    config.DataReceivedCallback = sph.CommDataHandler;

                    string newIP;

                    // When a MAC address is given, comobj.GetIPFromMAC is asked for the matching
                    // address. Only a non-empty answer replaces req.ip, so a failed lookup falls
                    // back to the configured IP.
                    if (req.mac_address != "")
                    {
                        newIP = comobj.GetIPFromMAC(req.mac_address, req.port);
                        if (newIP != "")
                            config.RemoteIP = newIP;
                    }

                    // A null ssl value counts as false. When SSL is on, TLS 1.2 is used with a
                    // fixed server name and an empty certificate path and pass phrase.
                    config.SSL = (bool)(req.ssl == null ? false : req.ssl);

                    if (config.SSL)
                    {
                        config.SSLProtocol = System.Security.Authentication.SslProtocols.Tls12;
                        config.ServerName = "VFIMXSERVER";
                        config.CertPath = "";
                        config.PassPhrase = "";
                    }

                    // Setting usecommobject here makes PortClose and later serial opens go through
                    // comobj after any TCP session.
                    sph.usecommobject = true;
                    openResult = comobj.OpenComm(config);

                    // Only the TCP path marks the link as using prefix bytes. This branch returns
                    // without updating dll.errorVerbage.
                    if (openResult)
                    {
                        mbase.isPortOpen = true;
                        mbase.isPortTCPWithPrefixBytes = true;
                        result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
                    }
                    else
                    {
                        result = obbebex915DLLBase.obbebex915ErrorType.BAD_COMMS_INIT;
                    }

                    return result;
                }

				// Reached for any connection type other than serial, tcpip or tcp/ip (compared in
				// lowercase).
				dll.errorVerbage			= "Unsupported Connection Type";

				return obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER;
			}
			catch
			{
				// The catch covers Open, comobj and config failures, and leaves isPortOpen false
				// so a retry can proceed.
				mbase.isPortOpen				= false;
				result						= obbebex915DLLBase.obbebex915ErrorType.PORT_OPEN_FAILURE;
				dll.errorVerbage			= mbase.errorAsVerbage(result)+" Please check cabling and hardware.";
				return result;
			}
		}

		/// <summary>
		/// Closes the active link and, on success, clears isPortOpen, the TCP prefix flag and
		/// isInitialized. A closed port returns SUCCESS, and a session that was never initialized
		/// returns NO_INIT.
		/// </summary>
		internal obbebex915DLLBase.obbebex915ErrorType PortClose()
		{
			obbebex915DLLBase.obbebex915ErrorType	result;

			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

			cC.Log("Executing <DoPortClose>");

			if ( !mbase.isInitialized )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.NO_INIT;
				dll.errorVerbage = mbase.errorAsVerbage(result)+" Please initialize before attempting to access port.";
				return result;
			}

			if ( !mbase.isPortOpen )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
				dll.errorVerbage = mbase.errorAsVerbage(result);
				return result;
			}
			
			try
			{
                // The usecommobject flag picks the same transport that PortOpen used, so a TCP
                // session is closed through comobj.
                if (sph.usecommobject)
                    comobj.CloseComm();
				else
                    sph.commPort.Close();

				mbase.isPortOpen				= false;

                mbase.isPortTCPWithPrefixBytes = false;

				result						= obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
				dll.errorVerbage			= mbase.errorAsVerbage(result);

                // Because the session flag is cleared, PortOpen will now return NO_INIT until
                // Initialize runs again. DownloadTGZFile restores the flag by hand before it
                // reopens the port.
                mbase.isInitialized = false;

				return result;
			}
			catch
			{
				// On a close failure the port is still treated as open, so isInitialized stays set
				// and a later PortClose or DeInitialize can try again.
				mbase.isPortOpen				= true;
				result						= obbebex915DLLBase.obbebex915ErrorType.PORT_CLOSE_FAILURE;
				dll.errorVerbage			= mbase.errorAsVerbage(result)+" Please check cabling and hardware.";
				return result;
			}
		}
		#endregion

		#region Utility Methods

        /// <summary>
        /// Ends a transaction as cancelled. It sends S00, removes the EMV card, fills the client
        /// reply with an error result and delivers it, shows a message for two seconds, then clears
        /// all four buffer counters and the public buffer so later waits do not pick up stale
        /// replies. It always returns CANCELLED.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType obbebex915AppTransactionSendCancelCallback()
        {
            byte[] testBuff;
            // The reply, if any, is read into testBuff and dropped. If cancelled is already set,
            // the wait inside returns null at once, so the S00 is sent without waiting for a
            // reply.
            SendAndWaitForData("S00", "", out testBuff);
            emv.RemoveCardEMV();
            trans.xactReplyToClient.approved = "E";
            trans.xactReplyToClient.response = "Error";
            trans.xactReplyToClient.responsecode = "2";
            trans.xactReplyToClient.description = "Transaction Cancelled";

            // Delivering the reply also clears the cancelled and outForProcessing flags, so the
            // waits below are not cut short.
            mbase.obbebex915AppTransactionReplyCallback(trans.xactReplyToClient);
           
            dll.obbebex915DisplayMessage("Transaction", "Cancelled");

            System.Threading.Thread.Sleep(2000);

            // The counters are cleared only after the display message and the two-second pause, so
            // any replies that arrive during that pause are thrown away too.
            mglobals.bufferCountPrivateCard = 0;
            mglobals.bufferCountPublic = 0;
            mglobals.bufferCountPrivateEMV = 0;
            mglobals.bufferCountPrivatePIN = 0;
            sph.msgBufferPublic = null;

            return obbebex915DLLBase.obbebex915ErrorType.CANCELLED;
        }

		/// <summary>
		/// Forwards status text only when a callback exists and debug is on; in any other case the
		/// message is dropped.
		/// </summary>
		internal void obbebex915AppShowDataCallback(string userDataMessage)
		{
			if ( mbase.showData != null )
			{
				if (mbase.debug)
					mbase.showData(userDataMessage);
			}
		}

		/// <summary>
		/// The flags are cleared before the client callback runs, so a callback that starts a new
		/// transaction sees a state that is neither cancelled nor out for processing.
		/// </summary>
		internal void obbebex915AppTransactionReplyCallback(NorlaZa.DeviceTransactionReply reply)
		{
			mbase.cancelled = false;
			mbase.outForProcessing = false;

			if (mbase.showTransaction != null)
			{
				mbase.showTransaction(reply);
			}
		}
		/// <summary>
		/// Called after a transaction is completed to retrieve the flag indicating a card swipe or card type.
		/// </summary>
		/// <param name="T1">Requested in message only if true.  Returned as true only if supported.</param>
		/// <param name="T2">Requested in message only if true.  Returned as true only if supported.</param>
		/// <param name="T3">Requested in message only if true.  Returned as true only if supported.</param>
		/// <returns>An error condition.  An error condition may be returned if the track data was not requested.</returns>
		internal obbebex915DLLBase.obbebex915ErrorType CardData(bool T1, bool T2, bool T3, out byte[] buf)
		{
			obbebex915DLLBase.obbebex915ErrorType	result;
			string		             		message = string.Empty;

			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            buf = null;

			//Check port connection
			if ( !mbase.isPortOpen )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.PORT_OPEN_FAILURE;
				dll.errorVerbage = mbase.errorAsVerbage(result)+" Please open communication port, then retry.";
				return result;
			}

			// Maps the chosen tracks to a request code: T1 gives Q11, T2 gives Q12, T1+T2 gives
			// Q13, T1+T2+T3 gives Q14, T1+T3 gives Q15 and T2+T3 gives Q16.
			if ( T1 )
			{
				if ( T2 || T3 )
				{
					if ( T2 )
					{
						message = "Q13";
						if ( T3 )
						{
							message = "Q14";
						}
					}
					else
					{
						message = "Q15";
					}
				}
				else
				{
					message = "Q11";
				}
			}
			else
			{
				if ( T2 )
				{
					if ( T3 )
					{
						message = "Q16";
					}
					else
					{
						message = "Q12";
					}
				}
				else
				{
					// T3 alone, or no track at all, leaves message empty, which leads to
					// MESSAGE_FAILURE below.
					if ( T3 )
					{
						message = string.Empty;
					}
				}
			}

            if (message != string.Empty)
            {
                cC.Log("Executing <RequestTrackData>");
                mbase.PrepPrivateCardData();
                result = sph.SendAndWait(message, string.Empty);
                // The card buffer count is reset before the send, so a reply that arrives
                // quickly is still seen by the wait.
                buf = mbase.GetExistingBufferCardData();
                dll.errorVerbage = mbase.errorAsVerbage(result);
            }
            else
            {
                result = obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
                dll.errorVerbage = mbase.errorAsVerbage(result) + "(invalid track selected)";
            }
			return result;
		}


		/// <summary>
		/// Called after a transaction is completed to retrieve the PIN data.
		/// </summary>
		/// <param name="acctNum">The account number</param>
		/// <returns>An error condition.  The account number is required.</returns>
		internal obbebex915DLLBase.obbebex915ErrorType PINData(string acctNum)
		{
			obbebex915DLLBase.obbebex915ErrorType	result;

			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

			//Check port connection
			if (!mbase.isPortOpen)
			{
				result = obbebex915DLLBase.obbebex915ErrorType.PORT_OPEN_FAILURE;
				dll.errorVerbage = mbase.errorAsVerbage(result) + " Please open communication port, then retry.";
				return result;
			}

			cC.Log("Executing <RequestPINData>");

			//Request PIN data from DLL
			string message = acctNum;
			// A null or empty account number is rejected before anything is sent. The account
			// number is sent as the data part after the Z60. code.
			if (message == null || message == string.Empty)
			{
				result = obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
				dll.errorVerbage = mbase.errorAsVerbage(result) + " No PIN data found";
			}
			else
			{
				result = sph.SendAndWait("Z60.", message);
				dll.errorVerbage = mbase.errorAsVerbage(result);
			}
			return result;
		}

		internal obbebex915DLLBase.obbebex915ErrorType ExtendedPINData(string acctNum)
		{
			obbebex915DLLBase.obbebex915ErrorType result;

			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

			//Check port connection
			if (!mbase.isPortOpen)
			{
				result = obbebex915DLLBase.obbebex915ErrorType.PORT_OPEN_FAILURE;
				dll.errorVerbage = mbase.errorAsVerbage(result) + " Please open communication port, then retry.";
				return result;
			}

			cC.Log("Executing <RequestExtendedPINData>");

			//Request PIN data from DLL
			cC.Log("<---- S T E P ---->");

			// The message is built before the empty check, which is harmless: a null acctNum
			// simply concatenates as empty, and the check below still rejects it without sending.
			string message = "Z62." + acctNum + "<FS>0412NENTER PIN<FS><FS>PROCESSING...";


			if (acctNum == null || acctNum == string.Empty)
			{
				result = obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
				dll.errorVerbage = mbase.errorAsVerbage(result) + " No CARD data found";
			}
			else
			{
				result = sph.SendAndWait(message, string.Empty);
				dll.errorVerbage = mbase.errorAsVerbage(result);
			}
			return result;
		}

		/// <summary>
		/// Clears the public and EMV counters and then blocks for whichever reply arrives next.
		/// Anything already sitting in those buffers is therefore ignored.
		/// </summary>
		internal byte[] GetBufferData()
		{
			mbase.PrepBufferData();
			return mbase.GetExistingBufferData();

		}

		/// <summary>
		/// Resets the card counter only; sph.msgBufferPrivateCard keeps its old bytes, but
		/// GetExistingBufferCardData only returns them once the counter rises again.
		/// </summary>
		internal void PrepPrivateCardData()
		{
			mglobals.bufferCountPrivateCard = 0;
		}

		internal void PrepPrivateEMV()
		{
			mglobals.bufferCountPrivateEMV = 0;
		}

		/// <summary>
		/// The wait loops below share one pattern. They return null at once if cancelled, start the
		/// watchdog, poll every 150 ms until their counter is above zero or cancel or timeout
		/// occurs, then stop the watchdog and clear userTimeout. The wait lasts until the watchdog
		/// fires, about 60 seconds after it starts, if nothing arrives.
		/// </summary>
		internal byte[] GetExistingBufferPrivateEMV()
		{
			if (mbase.cancelled) return null;

			// Enabling the timer starts a new 60-second interval, because each loop disables it on
			// exit.
			NoUserData.Enabled = true;

			do
			{
				if (mglobals.bufferCountPrivateEMV > 0)
					break;
				Thread.Sleep(150);
			}
			while (!mbase.cancelled && !userTimeout);

			NoUserData.Enabled = false;
			userTimeout = false;

            // A cancel seen during the wait sends S0020 through TransactionReset. A timeout does
            // not; RunTimeoutProcess handles that case.
            if (mbase.cancelled)
            {
                mbase.TransactionReset();
            }

			// The counter is checked again after the loop, so data that arrives in the same poll
			// as a cancel is still returned.
			if (mglobals.bufferCountPrivateEMV > 0)
				return mglobals.msgBufferPrivateEMV; 
			else 
				return null;
		}



		internal byte[] GetBufferPrivateCardData()
		{
			mbase.PrepPrivateCardData();
			return GetExistingBufferCardData();
		}

		internal byte[] GetBufferPrivatePINData()
		{
			mbase.PrepPrivatePINData();
			return GetExistingBufferPrivatePINData();
		}
		/// <summary>
		/// Also nulls the PIN buffer, unlike PrepPrivateCardData, so a caller that reads the buffer
		/// directly never sees an earlier PIN block.
		/// </summary>
		internal void PrepPrivatePINData()
		{
			mglobals.bufferCountPrivatePIN = 0;
			sph.msgBufferPrivatePIN = null;
		}

		internal byte[] GetExistingBufferPrivatePINData()
		{
			if (mbase.cancelled) return null;

			NoUserData.Enabled = true;

			// This loop sleeps before its first check, so even a reply that is already waiting is
			// returned after at least 150 ms.
			do
			{
				Thread.Sleep(150);
				if (mglobals.bufferCountPrivatePIN > 0)
					break;
			}
            while (!mbase.cancelled && !userTimeout);
            
			NoUserData.Enabled = false;
			userTimeout		   = false;

            if (mbase.cancelled)
            {
                mbase.TransactionReset();
            }

			if (mglobals.bufferCountPrivatePIN > 0)
				return sph.msgBufferPrivatePIN;
			else
				return null;
		}

		/// <summary>
		/// Clears both the public and the EMV counters, because GetExistingBufferData accepts a
		/// reply from either buffer.
		/// </summary>
		internal void PrepBufferData()
		{
			mglobals.bufferCountPublic = 0;
			mglobals.bufferCountPrivateEMV = 0;
			sph.msgBufferPublic = null;
		}

		internal byte[] GetExistingBufferData()
		{
			if (mbase.cancelled) return null;

			NoUserData.Enabled = true;

			do
			{
				if (mglobals.bufferCountPrivateEMV > 0 || mglobals.bufferCountPublic > 0)
					break;
				Thread.Sleep(150);
			}
			while (!mbase.cancelled && !userTimeout);

			NoUserData.Enabled = false;
			userTimeout = false;

            if (mbase.cancelled)
            {
                mbase.TransactionReset();
            }
            
			// The EMV buffer wins when both counters are set: a reply counted in both returns
			// msgBufferPrivateEMV, not the public buffer.
			if (mglobals.bufferCountPrivateEMV > 0)
				return mglobals.msgBufferPrivateEMV;
			else if (mglobals.bufferCountPublic > 0)
                return sph.msgBufferPublic;
			else 
				return null;
		}

		/// <summary>
		/// Same wait pattern for the card reply, returning sph.msgBufferPrivateCard once its
		/// counter is above zero.
		/// </summary>
		internal byte[] GetExistingBufferCardData()
		{
			if (mbase.cancelled) return null;

			NoUserData.Enabled = true;

			do
			{
				if (mglobals.bufferCountPrivateCard > 0)
					break;

				Thread.Sleep(150);
			}
			while (!mbase.cancelled && !userTimeout);
			NoUserData.Enabled = false;
			userTimeout = false;
			if (mbase.cancelled)
			{
				mbase.TransactionReset();
			}
			if (mglobals.bufferCountPrivateCard > 0)
				return sph.msgBufferPrivateCard;
			else 
				return null;
		}

		/// <summary>
		/// Recovery after a no-input timeout. It stops the watchdog, then runs transaction reset,
		/// clear display, timeout text and two resets in turn. Each step's result is overwritten by
		/// the next, so the method returns NO_USER_INPUT whatever those steps return.
		/// </summary>
		public obbebex915DLLBase.obbebex915ErrorType RunTimeoutProcess()
		{
			obbebex915DLLBase.obbebex915ErrorType	result;

			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

			NoUserData.Enabled = false;
			userTimeout        = false;

			result = dll.obbebex915TransactionReset();
			result = dll.obbebex915DoClearDisplay();
			result = dll.obbebex915DisplayTimeoutText();
			result = dll.obbebex915DoReset();
			result = dll.obbebex915DoReset();

			dll.errorVerbage = mbase.errorAsVerbage(obbebex915DLLBase.obbebex915ErrorType.NO_USER_INPUT);
			return obbebex915DLLBase.obbebex915ErrorType.NO_USER_INPUT;
		}

		/// <summary>
		/// Returns the current public buffer as it is, without waiting and without checking the
		/// counter, so it may hold a reply from an earlier request or be null.
		/// </summary>
		internal byte[] ViewResponseData()
		{
			cC.Log("Executing <RequestResponseData>");

            return (sph.msgBufferPublic);
		}

		/// <summary>
		/// Asks the device to identify itself, parses the reply into deviceInfo, and through
		/// parseS95Reply sets dll.LIB_TYPE and dll.MODEL_NO, which later form and model checks
		/// depend on. It makes at most three attempts; a send failure returns that error at once.
		/// </summary>
		public obbebex915DLLBase.obbebex915ErrorType SetDeviceVersionInfo()
		{
			obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.INITIALIZATION_ERROR;
			mbase.xpiVerified			= false;

			cC.Log("Executing <GetDeviceVersionInfo>");

			string approach = "S95<FS>01";
			int attempts = 0;
			bool success = false;

			// The post-increment makes the condition true for attempts 0, 1 and 2, so the loop
			// runs at most three times.
			while (!success && attempts++ < 3)
			{
				byte[] buf;
				result = SendAndWaitForData(approach, string.Empty, out buf);

				if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
				{
					string resp = string.Empty;
					if (buf != null)
					{
						// A reply is accepted when it is longer than two characters and does not
						// start with "99"; a reply such as "99" is followed by a two-second pause
						// and another try.
						resp = sph.BAtoStr(buf);

						//Check for bad response
						if (resp.Length > 2 && resp.Substring(0, 2) != "99")
						{
							success = true;
							mbase.deviceInfo = this.parseS95Reply(resp);
							mbase.xpiVerified = true;
						}
						else
						{
							// A null buffer sets TIMEOUT_OCCURRED but the loop still goes on,
							// because only success or a send failure ends it early.
							System.Threading.Thread.Sleep(2000);
						}
					}
					else
						result = obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;

				}
				else
				{
					dll.errorVerbage = mbase.errorAsVerbage(result);
					return result;
				}
			}
			// Three rejected or empty replies end as INITIALIZATION_ERROR, whatever the last
			// attempt returned.
			if (!success)
				result = obbebex915DLLBase.obbebex915ErrorType.INITIALIZATION_ERROR;

			return result;
		}

        /// <summary>
        /// Splits the S95 reply into fields and fills a new device-info record from fixed
        /// positions. It then sets dll.LIB_TYPE from the terminal name prefix (MX, VX or P) and
        /// finds the model and OS number. For MX terminals that takes an extra XVER round trip,
        /// which resets the public buffers, so the S95 text must already be converted to a string
        /// by the caller.
        /// </summary>
        private obbebex915DLLBase.obbebex915IxdaraDeviceInfo parseS95Reply(string s95reply)
        {
            obbebex915DLLBase.obbebex915IxdaraDeviceInfo deviceInfo = new obbebex915DLLBase.obbebex915IxdaraDeviceInfo();

            obbebex915DLLBase.obbebex915ErrorType result;

            char cFS = Convert.ToChar((byte)28);
            char cGS = Convert.ToChar((byte)29);
            char cHT = Convert.ToChar((byte)9);
            char[] seps = { cFS, cGS };

            // Both byte 28 and byte 29 count as separators, so fields are numbered across both
            // kinds in the order they appear.
            string[] fields = s95reply.Split(seps);
            int fldCnt = 0;
            foreach (string fld in fields)
            {
                // The first field loses its first two characters before trimming, so "00NAME  "
                // gives "NAME".
                if (fldCnt == 0)
                    deviceInfo.TerminalName = fld.Substring(2).TrimEnd();
                else if (fldCnt == 1)
                    deviceInfo.ApplicationVersion = fld.TrimEnd();
                else if (fldCnt == 2)
                {
                    // The third field is read by fixed columns: 0-8 core library, 9-17 EMV kernel
                    // and 18-33 serial. A 34-character field fills all three, while a 12-character
                    // one fills only the core library version.
                    if (fld.Length >= 10)
                        deviceInfo.CoreLibVersion = fld.Substring(0, 9).TrimEnd();
                    if (fld.Length >= 19)
                        deviceInfo.EMVKernelVersion = fld.Substring(9, 9).TrimEnd();
                    // The serial slice starts at 18 and needs 34 characters.
                    if (fld.Length >= 34)
                        deviceInfo.SerialNumber = fld.Substring(18, 16).TrimEnd();
                }
                else if (fldCnt == 3)
                {
                    // The fourth field gives a 9-character ROM/OS version with one leading tab
                    // removed, and when the field has at least 30 characters, a 20-character
                    // contactless firmware version from column 9.
                    if (fld.Length >= 10)
                        deviceInfo.ROMOSVersion = fld.Substring(0, 9).TrimEnd();
                    if (deviceInfo.ROMOSVersion.IndexOf(cHT, 0) == 0)
                        if (deviceInfo.ROMOSVersion.Length >= 1)
                            deviceInfo.ROMOSVersion = deviceInfo.ROMOSVersion.Substring(1);
                    if (fld.Length >= 30)
                        deviceInfo.CTLSFirmwareVersion = fld.Substring(9, 20).TrimEnd();
                }
                fldCnt++;
            }

            // MX terminals take the model and OS from an XVER reply. In each of its separated
            // fields, "MODEL=" and "OS=" prefixes are stripped to give the values.
            if (deviceInfo.TerminalName.StartsWith("MX"))
            {
                dll.LIB_TYPE = "MX";
                byte[] xverBuf;
                result = SendAndWaitForData("XVER", string.Empty, out xverBuf);

                if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                {
                    string xver = string.Empty;
                    if (xverBuf != null)
                    {
                        xver = sph.BAtoStr(xverBuf);
                        string[] xverflds = xver.Split(seps);
                        foreach (string fld in xverflds)
                        {
                            if (fld.StartsWith("MODEL="))
                                deviceInfo.deviceModel = fld.Substring(6);
                            if (fld.StartsWith("OS="))
                            {
                                deviceInfo.deviceOSNumber = fld.Substring(3);
                                // The OS number is narrowed to the text between "/RFS" and the
                                // next "/". For "abc/RFS12345/x", pos is 3 and pos2 is 12, giving
                                // Substring(7, 5) = "12345". When the gap is four or less, the
                                // whole OS value is kept.
                                int pos = deviceInfo.deviceOSNumber.IndexOf("/RFS");
                                int pos2 = deviceInfo.deviceOSNumber.IndexOf("/", pos + 1);
                                if ((pos2 - pos) > 4)
                                    deviceInfo.deviceOSNumber = deviceInfo.deviceOSNumber.Substring(pos + 4, pos2 - pos - 4);
                            }
                        }
                    }
                }
            }
            else if (deviceInfo.TerminalName.StartsWith("VX"))
            {
                dll.LIB_TYPE = "VX";
                // For VX, the model is the terminal name up to its first space, so "VXab cd" gives
                // "VXab". The OS number is whatever follows "QT" in the ROM/OS version, or that
                // whole version when "QT" is absent.
                int pos = deviceInfo.TerminalName.IndexOf(" ");
                if (pos > 0)
                    deviceInfo.deviceModel = deviceInfo.TerminalName.Substring(0, pos);
                else
                    deviceInfo.deviceModel = deviceInfo.TerminalName;

                pos = deviceInfo.ROMOSVersion.IndexOf("QT");
                if (pos >= 0 && deviceInfo.ROMOSVersion.Length >= (pos + 2))
                    deviceInfo.deviceOSNumber = deviceInfo.ROMOSVersion.Substring(pos + 2);
                else
                    deviceInfo.deviceOSNumber = deviceInfo.ROMOSVersion;
            }
            else if (deviceInfo.TerminalName.StartsWith("P"))
            {
                dll.LIB_TYPE = "P";
                int pos = deviceInfo.TerminalName.IndexOf(" ");
                if (pos > 0)
                    deviceInfo.deviceModel = deviceInfo.TerminalName.Substring(0, pos);
                else
                    deviceInfo.deviceModel = deviceInfo.TerminalName;
            }
            // MODEL_NO drives the default form names chosen in SetFormArray.
            dll.MODEL_NO = deviceInfo.deviceModel;
            return deviceInfo;
        }

		/// <summary>
		/// Attempts to verify that the XPI is running on the hardware device.
		/// </summary>
		/// <returns>An error condition.  The deviceXPI field will contain true if the XPI is verified, false
		/// if it is not verified.</returns>
		internal obbebex915DLLBase.obbebex915ErrorType VerifyXPI()
		{
			obbebex915DLLBase.obbebex915ErrorType	result;
			mbase.xpiVerified			= false;

			cC.Log("Executing <VerifyXPI>");

			string approach;

            // The probe command depends on dll.LIB_TYPE, so SetDeviceVersionInfo must have run.
            // Any other library type, including an empty one, returns NO_XPI without sending.
            if (dll.LIB_TYPE == "VX" || dll.LIB_TYPE == "P")
            {
                approach = "S97";
            }
            else if (dll.LIB_TYPE == "MX")
            {
                approach = "S95<FS>01";
            }
            else
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NO_XPI;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " Invalid device type (not MX, not VX)";
                return result;
            }

			byte[] buf;

			result = SendAndWaitForData(approach, string.Empty, out buf);

			if ( result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS )
			{
				string message = string.Empty;
				if (buf != null)
					message = sph.BAtoStr(buf);
				// The check is a substring match: any reply text containing "XPI" passes. A null
				// buffer becomes an empty string and gives NO_XPI.
				if ( message.Contains("XPI") )
				{
					mbase.xpiVerified	= true;
					result			= obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
					dll.errorVerbage = mbase.errorAsVerbage(result);
					return result;
				}
				else
				{
					mbase.xpiVerified	= false;
					result			= obbebex915DLLBase.obbebex915ErrorType.NO_XPI;
					dll.errorVerbage = mbase.errorAsVerbage(result);
					return result;
				}
			}
			else
			{
				dll.errorVerbage = mbase.errorAsVerbage(result);
				return result;
			}
		}

		/// <summary>
		/// Asks the device to initialize one form and reads the character that follows the first
		/// byte-28 separator in the reply. "0" means the form is absent (NO_LIBRARY); any other
		/// character counts as success. No reply gives MESSAGE_TIMEOUT.
		/// </summary>
		internal obbebex915DLLBase.obbebex915ErrorType validateForm(string formName)
		{
			mbase.PrepBufferData();
			//'Check the named forms are there.
			obbebex915DLLBase.obbebex915ErrorType result = this.RequestInitForm(formName, "1");
			if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                byte[] buf = mbase.GetExistingBufferData();
				if (buf!=null)
                {
				    string msg = sph.BAtoStr(buf);
				    // For a reply "ab" + (char)28 + "0...", pos is 2 and the character tested is
				    // "0". If no separator is found, pos is -1 and the first character of the
				    // reply is tested instead.
				    int pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
				    if (msg.Substring(pos + 1, 1) == "0")
				    {						
					    libraryVerified = false;
					    result = obbebex915DLLBase.obbebex915ErrorType.NO_LIBRARY;
					    dll.errorVerbage = mbase.errorAsVerbage(result) +" (Missing: Northwind forms.  Please use the configuration utility to download the forms.)";
                        return result;
                    } else return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
                } else return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_TIMEOUT;
            }
            else {
                dll.errorVerbage = mbase.errorAsVerbage(result);
                return result;
            }
        }

        /// <summary>
        /// Reads the form-agent version and the encryption type into obbebex915hardwareCfg, then
        /// checks that nine transaction forms exist on the device. It stops at the first failure.
        /// Success is cached in libraryVerified, so later calls send nothing.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType VerifyLibrary()
		{
			obbebex915DLLBase.obbebex915ErrorType	result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
			string			msg = string.Empty;
			int pos = 0;

			cC.Log("Executing <VerifyLibrary>");

			if ( libraryVerified )
			{
				result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
				dll.errorVerbage = mbase.errorAsVerbage(result);
				return result;
			}

			mbase.PrepBufferData();
			
			//Get the Form Agent version
			result = mbase.MX915Version();
            byte[] buf;
            // On a non-MX device MX915Version returns NOT_SUPPORTED and this block is skipped, so
            // the encryption query and form checks still run.
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                buf = mbase.GetExistingBufferData();
                if (buf != null)
                {
                    msg = sph.BAtoStr(buf);
                    pos = msg.IndexOf("frmAgent:");
                    // Takes the five characters after "frmAgent:" as the form-agent version.
                    obbebex915hardwareCfg.FAVersion = msg.Substring(pos + 9, 5);
                }
                else return obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }

            //Get the Encryption type
            mbase.PrepBufferData();
            result = mbase.EncryptionType();
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                buf = mbase.GetExistingBufferData();
                if (buf != null)
                {
                    //'<STX>80.D35603.1.00.2D50<ETX>
                    msg = sph.BAtoStr(buf);
                    // The character right after "D51" is kept as the encryption type. A reply
                    // without "D51", or no reply at all, returns TIMEOUT_OCCURRED.
                    pos = msg.IndexOf("D51");
                    if (pos >= 0)
                        obbebex915hardwareCfg.encryptType = msg.Substring(pos + 3, 1);
                    else return obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
                }
                else return obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
            }

            // Nine entries are checked in this order; the tip, get-tip, signature, welcome,
            // message and prompt forms are not checked here. Each validateForm call clears the
            // buffers itself, so replies cannot mix.
            if ((result = validateForm(this.xactFormData.swipeCardForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.creditDebitForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.enterPINForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.cashBackForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.cashbackAmountForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.totalAmountForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.processingForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.cancelledForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;
            if ((result = validateForm(this.xactFormData.thankForm)) != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) return result;

            libraryVerified = true;
            result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Decodes an asynchronous form event into one of several result records chosen by the
        /// event code. It returns null for a null input, for a message without "XEV" and for an
        /// unknown code. Callers must test the returned object's type. A message that lacks one of
        /// the required byte-28 separators makes Substring throw, as no try block surrounds the
        /// parsing.
        /// </summary>
        internal object ParseEventData(byte[] eventMessage)
        {
            string msgEvent = string.Empty;
            int pos;	
			object			result = null;
			string			msg;

			cC.Log("Executing <RequestEventData>");

            if (eventMessage == null)
            {
                return null;
            }

            msg = sph.BAtoStr(eventMessage);

			//Remove the ending <cr> and <lf>
			msg = msg.Substring(0 , msg.Length - 2);

            // After the prefix up to the first separator is dropped, the event code is the text up
            // to the next separator. Each case then takes its fields one separator at a time, in a
            // fixed order.
            if (msg.Contains("XEV"))
            {
                pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                msg = msg.Substring(pos + 1);
                pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                msgEvent = msg.Substring(0, pos);
                switch (msgEvent)
                {
                    // For the keypad event the fields are control, key event and key value. The
                    // form name, when another separator follows it, loses its last character;
                    // otherwise it is empty.
                    case "0":
                        obbebex915DLLBase.obbebex915KeypadEventStructure kesResult = new obbebex915DLLBase.obbebex915KeypadEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        kesResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        kesResult.keyEvent = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        kesResult.keyValue = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        // For "MAIN1" + (char)28 the form name becomes "MAIN", because the
                        // character before the separator is dropped.
                        if (pos >= 0)
                        {
                            kesResult.formName = msg.Substring(0, pos);
                            kesResult.formName = kesResult.formName.Substring(0, kesResult.formName.Length - 1);
                        }
                        else kesResult.formName = string.Empty;

                        result = kesResult;
                        break;
                    // For the button event the form name is everything after the third field,
                    // taken as it is. "XEV" + FS + "2" + FS + "B1" + FS + "1" + FS + "MAIN" gives
                    // control "B1", value "1" and form "MAIN".
                    case "2":
                        obbebex915DLLBase.obbebex915ButtonEventStructure besResult = new obbebex915DLLBase.obbebex915ButtonEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        besResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        besResult.buttonValue = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        besResult.formName = msg;

                        result = besResult;
                        break;
                    case "3":
                        obbebex915DLLBase.obbebex915ImageEventStructure iesResult = new obbebex915DLLBase.obbebex915ImageEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        iesResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        iesResult.xCoord = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        iesResult.yCoord = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            iesResult.formName = msg.Substring(0, pos);
                            iesResult.formName = iesResult.formName.Substring(0, iesResult.formName.Length - 1);
                        }
                        else iesResult.formName = string.Empty;

                        result = iesResult;
                        break;
                    case "6":
                        obbebex915DLLBase.obbebex915CheckboxEventStructure ceResult = new obbebex915DLLBase.obbebex915CheckboxEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        ceResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        ceResult.selectedState = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            ceResult.formName = msg.Substring(0, pos);
                        ceResult.formName = ceResult.formName.Substring(0, ceResult.formName.Length - 1);
                        }
                        else ceResult.formName = string.Empty;

                        result = ceResult;
                        break;
                    case "7":
                        obbebex915DLLBase.obbebex915ListboxEventStructure lesResult = new obbebex915DLLBase.obbebex915ListboxEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        lesResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        lesResult.listEvent = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        lesResult.listIndex = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            lesResult.formName = msg.Substring(0, pos);
                        lesResult.formName = lesResult.formName.Substring(0, lesResult.formName.Length - 1);
                        }
                        else lesResult.formName = string.Empty;

                        result = lesResult;
                        break;
                    case "8":
                        obbebex915DLLBase.obbebex915AnimationStructure aesResult = new obbebex915DLLBase.obbebex915AnimationStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        aesResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        aesResult.animationEvent = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            aesResult.formName = msg.Substring(0, pos);
                        aesResult.formName = aesResult.formName.Substring(0, aesResult.formName.Length - 1);
                        }
                        else aesResult.formName = string.Empty;

                        result = aesResult;
                        break;
                    case "14":
                        obbebex915DLLBase.obbebex915RadioButtonEventStructure rbesResult = new obbebex915DLLBase.obbebex915RadioButtonEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        rbesResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        rbesResult.groupID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        rbesResult.caption = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            rbesResult.formName = msg.Substring(0, pos);
                        rbesResult.formName = rbesResult.formName.Substring(0, rbesResult.formName.Length - 1);
                        }
                        else rbesResult.formName = string.Empty;

                        result = rbesResult;
                        break;
                    case "17":
                        obbebex915DLLBase.obbebex915VideoEventStructure vesResult = new obbebex915DLLBase.obbebex915VideoEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        vesResult.controlID = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        vesResult.videoEvent = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        vesResult.fileName = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            vesResult.formName = msg.Substring(0, pos);
                        vesResult.formName = vesResult.formName.Substring(0, vesResult.formName.Length - 1);
                        }
                        else vesResult.formName = string.Empty;

                        result = vesResult;
                        break;
                    case "50":
                        obbebex915DLLBase.obbebex915SmartCardEventStructure scesResult = new obbebex915DLLBase.obbebex915SmartCardEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        scesResult.slotNumber = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        scesResult.controlData = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            scesResult.formName = msg.Substring(0, pos);
                        scesResult.formName = scesResult.formName.Substring(0, scesResult.formName.Length - 1);
                        }
                        else scesResult.formName = string.Empty;

                        result = scesResult;
                        break;
                    case "60":
                        obbebex915DLLBase.obbebex915NFCEventStructure nesResult = new obbebex915DLLBase.obbebex915NFCEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        nesResult.slotNumber = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        nesResult.controlData = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            nesResult.formName = msg.Substring(0, pos);
                        nesResult.formName = nesResult.formName.Substring(0, nesResult.formName.Length - 1);
                        }
                        else nesResult.formName = string.Empty;

                        result = nesResult;
                        break;
                    case "70":
                        obbebex915DLLBase.obbebex915WICEventStructure owesResult = new obbebex915DLLBase.obbebex915WICEventStructure();

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        owesResult.controlData = msg.Substring(0, pos);

                        msg = msg.Substring(pos + 1);
                        pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (pos >= 0)
                        {
                            owesResult.formName = msg.Substring(0, pos);
                        owesResult.formName = owesResult.formName.Substring(0, owesResult.formName.Length - 1);
                        }
                        else owesResult.formName = string.Empty;

                        result = owesResult;
                        break;
                    // Any event code not listed yields null, the same result as a message without
                    // "XEV".
                    default:
                        result = null;
                        break;
                }
            }
            else result = null;
            return result;
        }

        /// <summary>
        /// Starts a package transfer on the device, then closes the port and runs the external
        /// downloader on the serial port named in req. It waits for the downloader to exit,
        /// restores isInitialized and reopens the port with the same request. The reopen's result
        /// is ignored; the download exit code decides the return value.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType DownloadTGZFile(NorlaZa.DeviceConnectRequest req, string namedFile)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DownloadTGZFile>");

            // A port name containing a space, tab or double quote is refused, because it is placed
            // into the downloader's command line.
            if (req.commport != null && req.commport.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
            {
                result = obbebex915DLLBase.obbebex915ErrorType.INVALID_PARAMETER;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (<portname> parameter invalid value)";
                return result;
            }

            //Send package xfer start
            string startData = Convert.ToChar((byte)28).ToString() + Path.GetFileName(namedFile) + Convert.ToChar((byte)28).ToString();
            // Only the bare file name, framed by byte-28 separators, goes to the device; the full
            // path goes to the downloader.
            string tgzFilePath = Path.GetFullPath(namedFile);

            // A failed XDLD start returns before the port is closed, so the session stays usable.
            result = sph.SendAndWait("XDLD", startData + "P");
            if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                dll.errorVerbage = mbase.errorAsVerbage(result)+" (file download)";
                return result;
            }

            //Close port 
            
            bool wasInitialized = mbase.isInitialized;
            // Closing releases the serial port for the downloader, but also clears isInitialized,
            // which is why its earlier value was saved above.
            mbase.PortClose();

            //Invoke downloader send file
            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            p.StartInfo.FileName = "DDL.EXE";
            p.StartInfo.CreateNoWindow = true;
            // For commport "COM3" and a file at C:\x\p.tgz this builds: -w5 -pCOM3 -c -t9
            // -i"C:\x\p.tgz". The quotes keep a path with spaces as one argument.
            p.StartInfo.Arguments = "-w5 -p" + req.commport + " -c -t9 -i\"" + tgzFilePath + "\"";
            p.Start();

            int pid = p.Id;

            //wait for exit
            p.WaitForExit();

            // Exit code 0 counts as success. Any other code gives DOWNLOAD_ERROR and logs the
            // downloader's error output.
            if (p.ExitCode == 0)
                result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            else
            {
                result = obbebex915DLLBase.obbebex915ErrorType.DOWNLOAD_ERROR;
                cC.Log("DL = " + p.StandardError.ReadToEnd());
            }

            // PortClose clears isInitialized, and PortOpen refuses to run when that flag is false,
            // so the flag is restored before the reopen.
            mbase.isInitialized = wasInitialized;
            mbase.PortOpen(req);
            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
        }

        /// <summary>
        /// Initializes a named form with event "1" and, when the reply digit after the first
        /// separator is "1", shows it and waits for the show reply. Only MX devices are supported.
        /// The buffers are cleared after each reply so the next wait starts empty.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType DisplayForm(string namedForm)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            // The flag is cleared before the device-type check, so even a NOT_SUPPORTED call
            // resets it.
            mglobals.SwipeTapManualSent = false;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <RequestDisplayForm>");

            mglobals.SwipeTapManualSent = false;
            mbase.PrepBufferData();

            result = this.RequestInitForm(namedForm, "1");
            cC.Log("********Init "+ namedForm);
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                byte[] buf = mbase.GetExistingBufferData();
                mbase.PrepBufferData();
                if (buf != null)
                {
                    string msg = System.Text.Encoding.ASCII.GetString(buf);
                    // The reply is decoded as ASCII and the single character after the first
                    // byte-28 separator is tested.
                    int pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                    msg = msg.Substring(pos + 1, 1);
                    if (msg == "1")
                    {
                        //Display Form 
                        mbase.PrepBufferData();
                        // The show reply is read and discarded; the result returned is the send
                        // status of the show request.
                        result = mbase.RequestShowForm("1");
                        cC.Log("********Show " + namedForm);
                        buf = mbase.GetExistingBufferData();
                        mbase.PrepBufferData();
                    }
                } else result = obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Same flow as the single-argument overload, but eventType is passed both to the init
        /// request and to the show request.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType DisplayForm(string namedForm, string eventType)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            mglobals.SwipeTapManualSent = false;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <RequestDisplayForm>");

            mglobals.SwipeTapManualSent = false;
            mbase.PrepBufferData();

            result = this.RequestInitForm(namedForm, eventType);
            cC.Log("********Init "+ namedForm);
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                byte[] buf = mbase.GetExistingBufferData();
                mbase.PrepBufferData();
                if (buf != null)
                {
                    string msg = System.Text.Encoding.ASCII.GetString(buf);
                    int pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                    msg = msg.Substring(pos + 1, 1);
                    if (msg == "1")
                    {
                        //Display Form 
                        mbase.PrepBufferData();
                        result = mbase.RequestShowForm(eventType);
                        cC.Log("********Show " + namedForm);
                        buf = mbase.GetExistingBufferData();
                        mbase.PrepBufferData();
                    }
                } else result = obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Like DisplayForm, but after the form is initialized it hides each named button before
        /// showing the form. Each hide request waits for its own reply. The result returned is that
        /// of the final show request. An empty array hides nothing.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType DisplayFormHideButtons(string namedForm, string[] hideButtons)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            mglobals.SwipeTapManualSent = false;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <RequestDisplayForm>");

            mglobals.SwipeTapManualSent = false;
            mbase.PrepBufferData();

            result = this.RequestInitForm(namedForm, "1");
            cC.Log("********Init "+ namedForm);
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                byte[] buf = mbase.GetExistingBufferData();
                if (buf != null)
                {
                    string msg = System.Text.Encoding.ASCII.GetString(buf);
                    int pos = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                    msg = msg.Substring(pos + 1, 1);
                    if (msg == "1")
                    {
                        string button, message;
                        //Hide selected buttons
                        foreach (string b in hideButtons)
                        {
                            button = b;
                            // The visibility request sets the control's VISIBLE property, as a
                            // BOOL, to 0, using the button name as the control.
                            message = "XSPV<FS>" + b + "<FS>VISIBLE<FS>BOOL<FS>0";
                            result = mbase.SendAndWaitForData(message, "", out buf);
                        }

                        //Display Form 
                        mbase.PrepBufferData();
                        result = RequestShowForm("1");
                        cC.Log("********Show " + namedForm);
                        buf = mbase.GetExistingBufferData();
                    }
                } else result = obbebex915DLLBase.obbebex915ErrorType.MESSAGE_FAILURE;
            }
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Sends XIFL with the form name after a byte-28 separator. The reply is left in the
        /// buffers for the caller to read.
        /// </summary>
        private obbebex915DLLBase.obbebex915ErrorType RequestIsFormLoaded(string formName)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <RequestIsFormLoaded>");

            result = sph.SendAndWait("XIFL" + Convert.ToChar((byte)28).ToString() + formName, string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Sends XGLF with no data. As with the other Request... helpers, the reply is not read
        /// here.
        /// </summary>
        private obbebex915DLLBase.obbebex915ErrorType RequestWhatFormLoaded()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <RequestLoadedForm>");

            result = sph.SendAndWait("XGLF", string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        } 
		
        /// <summary>
        /// The form name follows the opcode after one separator, and the event value is sent as
        /// data after another, so "F1" with "1" becomes XIFM + FS + "F1" + FS + "1".
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType RequestInitForm(string formName, string formEvent)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <DoInitForm>");
			
            result = sph.SendAndWait("XIFM" + Convert.ToChar((byte)28).ToString() + formName, Convert.ToChar((byte)28).ToString() + formEvent);
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Sends XSFM with the display value after a separator. validateForm and the DisplayForm
        /// methods read the reply afterwards through GetExistingBufferData.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType RequestShowForm(string formDisplay)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <DoShowForm>");

            result = sph.SendAndWait("XSFM", Convert.ToChar((byte)28).ToString() + formDisplay);
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Sends the 72 command twice; the second is sent only if the first succeeded. The error
        /// text always gets " (Startup)" appended, even on success.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType Startup()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoStartup>");

            result = sph.SendAndWait("72", string.Empty);
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                result = sph.SendAndWait("72", string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result) +" (Startup)";
            return result;
        }
	
		/// <summary>
		/// Sends 72 and, on MX devices only and only after success, a second S09 command.
		/// </summary>
		internal obbebex915DLLBase.obbebex915ErrorType Reset()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoReset>");

            result = sph.SendAndWait("72", string.Empty);
            if (dll.LIB_TYPE.ToUpper() == "MX" && result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                result = sph.SendAndWait("S09<FS>", string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result) + " (reset)";
            return result;
        }

        /// <summary>
        /// Sends S0020 and returns its send status. It is also what the wait loops call after a
        /// cancel.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType TransactionReset()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoTransactionReset>");

            result = sph.SendAndWait("S0020", string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result) + " (transaction reset)";
            return result;
        }		

        /// <summary>
        /// Sends XCLS only when the device is MX and invokeFA is set, and waits for its reply; in
        /// every other case nothing is sent and SUCCESS is returned.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType ClearDisplay()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            byte[] buf;

            cC.Log("Executing <DoClearDisplay>");

            if (dll.LIB_TYPE == "MX")
            {
                if (invokeFA)
                {
                    mbase.PrepBufferData();
                    result = sph.SendAndWait("XCLS", string.Empty);
                    cC.Log("Reading CLS buffer");
                    buf = mbase.GetExistingBufferData();
                }
            }

            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
		}

        /// <summary>
        /// Sends XLED with "1" to turn the LED on or "0" to turn it off.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType DoLED(bool turnON) 
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoLED>");

            if (turnON)
            {
                result = sph.SendAndWait("XLED" + Convert.ToChar((byte)28).ToString() + "1", string.Empty);
            }
            else
            {
                result = sph.SendAndWait("XLED" + Convert.ToChar((byte)28).ToString() + "0", string.Empty);
            }

            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
        }

        internal obbebex915DLLBase.obbebex915ErrorType Restart()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoRestart>");

            result = sph.SendAndWait("XRST", string.Empty);

            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
        }

        /// <summary>
        /// Sends the caller's text as the opcode with no data. The reply is left in the buffers for
        /// GetBufferData or ViewResponseData.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType CustomSend(string dataPacket)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoCustomSend>");

            result = sph.SendAndWait(dataPacket, string.Empty);

            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
        }

        /// <summary>
        /// Clears the public and EMV counters before sending, so a reply that arrives while the
        /// send is still returning is counted for this request. The wait runs only when the send
        /// succeeded; otherwise buf stays null and the send error is returned.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType SendAndWaitForData(string strOpCode, string strData, out byte[] buf)
        {
            buf = null;
            mbase.PrepBufferData();
            obbebex915DLLBase.obbebex915ErrorType result = sph.SendAndWait(strOpCode, strData);
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                buf = mbase.GetExistingBufferData();
            }
            return result;
        }
        /// <summary>
        /// Byte-array form of SendAndWaitForData, with the same counter reset and the same wait on
        /// success.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType SendByteArrayAndWaitForData(byte[] DataToSend, out byte[] buf)
        {
            buf = null;
            mbase.PrepBufferData();
            obbebex915DLLBase.obbebex915ErrorType result = sph.SendByteArrayAndWait(DataToSend);
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                buf = mbase.GetExistingBufferData();
            }
            return result;
        }

        /// <summary>
        /// Sends a request whose answer arrives in the card buffer and waits for it. A failed send
        /// returns NO_USER_INPUT rather than the send error.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType SendAndWaitForCardData(string strOpCode, string strData, out byte[] buf)
        {
            buf = null;
            mbase.PrepPrivateCardData();
            obbebex915DLLBase.obbebex915ErrorType result = sph.SendAndWait(strOpCode, strData);
            if (result == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                buf = mbase.GetExistingBufferCardData();
                // A two-byte reply starting with '0' (0x30) is a status code: '3' (0x33) gives
                // USER_CANCEL and '2' (0x32) gives TIMEOUT_OCCURRED. GetUpperBound(0) == 1 means
                // exactly two bytes.
                if (buf != null)
                    if (buf.GetUpperBound(0) == 1 && buf[0] == 0x30)
                    {
                        if (buf[1] == 0x33)
                            return obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;
                        if (buf[1] == 0x32)
                            return obbebex915DLLBase.obbebex915ErrorType.TIMEOUT_OCCURRED;
                    }
                return result;
            }
            return obbebex915DLLBase.obbebex915ErrorType.NO_USER_INPUT;
        }

        /// <summary>
        /// Builds separator + volume + separator + bass + separator + treble and sends it with
        /// XSETVOL. The values are passed through as given.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType SetToneVolume(string Volume, string Base, string Treble)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoSetToneVolume>");

            string svData = string.Empty;
            svData = svData + Convert.ToChar((byte)28);
            svData = svData + Volume;
            svData = svData + Convert.ToChar((byte)28);
            svData = svData + Base;
            svData = svData + Convert.ToChar((byte)28);
            svData = svData + Treble;

            result = sph.SendAndWait("XSETVOL", svData);
            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
        }

        /// <summary>
        /// Same layout as SetToneVolume: tone type, interval and count, each after a byte-28
        /// separator, sent with XBEL.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType RingBell(string toneType, string interval, string count)
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <DoRingBell>");

            string rbData = string.Empty;
            rbData = rbData + Convert.ToChar((byte)28);
            rbData = rbData + toneType;
            rbData = rbData + Convert.ToChar((byte)28);
            rbData = rbData + interval;
            rbData = rbData + Convert.ToChar((byte)28);
            rbData = rbData + count;

            result = sph.SendAndWait("XBEL", rbData);
            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
        }

        /// <summary>
        /// Only sends XGETVOL; the reply stays in the buffers for the caller to read.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType GetToneVolume()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <RequestToneVolume>");

            result = sph.SendAndWait("XGETVOL", string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result);

            return result;
        }

		/// <summary>
		/// Starts a card transaction. It resets the per-transaction fields, checks the amount
		/// against the transaction type, clears the EMV buffer and hands over to
		/// trans.SwipeTransaction. Results other than SUCCESS and SWIPE_TAP_SUCCESS are shown on
		/// the device for three seconds before returning.
		/// </summary>
		internal obbebex915DLLBase.obbebex915ErrorType PerformFATransaction(NorlaZa.InternalDeviceTransactionConfig cfg, NorlaZa.DeviceTransactionRequest req, 
                                                                Action<NorlaZa.DeviceTransactionReply> replyCallback, Action<string> statusCallback,
                                                                Func<string, Dictionary<string, string>> iiasCallback, bool isIiasServerCheck)
		{
			obbebex915DLLBase.obbebex915ErrorType		result;

			trans.xactReplyToClient = new NorlaZa.DeviceTransactionReply();

            cC.Log(Environment.NewLine + Environment.NewLine + "TRANSACTION STARTED " + DateTime.Now + Environment.NewLine);
            cC.Log("Executing <PerformFATransaction>");

            mbase.SetTransactionCallback(replyCallback);

			trans.manualEntryData		= string.Empty;
			trans.cashbackAmount		= 0;
			trans.xactApprovedFlag		= null;
			trans.serviceCode			= string.Empty;
			trans.cardType				= obbebex915DLLBase.obbebex915CardType.NONE; 

			// An amount that fails to parse is left as 0. So "abc" and "0" are rejected for SALE,
			// CREDIT and VOID, while AUTH rejects only negatives such as "-1". Other transaction
			// types skip the amount check.
			double amtTest;
			double.TryParse(req.amount, out amtTest);
			if (amtTest <= 0 && (req.transtype.ToUpper() == "SALE" || req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID")
			    || (amtTest < 0 && req.transtype.ToUpper() == "AUTH"))
			{
				result = obbebex915DLLBase.obbebex915ErrorType.INVALID_AMOUNT;
				dll.errorVerbage = mbase.errorAsVerbage(result);
				return result;
			}
			// The EMV buffer is emptied before the swipe starts, so data from an earlier card is
			// not taken as this card's.
			mglobals.msgBufferPrivateEMV	= null;
			mglobals.bufferCountPrivateEMV	= 0;
            result = trans.SwipeTransaction(cfg, req, replyCallback, statusCallback, iiasCallback, isIiasServerCheck);

			// The enum name of the result is what the device displays.
			if ((result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS) && (result != obbebex915DLLBase.obbebex915ErrorType.SWIPE_TAP_SUCCESS))
			{
				dll.obbebex915DisplayMessage(result.ToString());
				System.Threading.Thread.Sleep(3000);
			}

			dll.errorVerbage = mbase.errorAsVerbage(result);
			return result;
		}

		/// <summary>
		/// Classifies the last card read from its track text. No card data gives NONE. With no
		/// track 1, a track longer than 12 characters counts as FINANCIAL. Otherwise track 1
		/// decides: two leading capital letters give LICENSE, a leading "B" with a digit third
		/// gives FINANCIAL, and all digits longer than 12 give FINANCIAL.
		/// </summary>
		internal obbebex915DLLBase.obbebex915CardCategory GetCardCategory()
		{
			obbebex915DLLBase.obbebex915CardCategory		result = obbebex915DLLBase.obbebex915CardCategory.NONE;
			string t1Data = string.Empty;

			cC.Log("Executing <UtilityCardType>");

			if ( mglobals.bufferCountPrivateCard == 0 )
			{
				result = obbebex915DLLBase.obbebex915CardCategory.NONE;
				dll.errorVerbage = cardcategoryAsVerbage(result);
				return result;
			}

			// The empty-track-1 branch reads the track named by the value in track2Flag.
			t1Data = mbase.ParseCardBytes("T1");
			if ( t1Data == string.Empty )
			{
				if ( mbase.ParseCardBytes(track2Flag).Length > 12 )
				{
					result = obbebex915DLLBase.obbebex915CardCategory.FINANCIAL;
					dll.errorVerbage = cardcategoryAsVerbage(result);
					return result;
				}
				else
				{
					result = obbebex915DLLBase.obbebex915CardCategory.OTHER;
					dll.errorVerbage = cardcategoryAsVerbage(result);
					return result;
				}
			}
			else
			{
				Regex exStateCode = new Regex("^[A-Z]+$");
				Regex exisNumeric = new Regex("^[0-9]+$");

				// "AB..." matches the two-letter test and gives LICENSE. "B4..." fails it because
				// '4' is not a letter, and then passes the "B" test when its third character is a
				// digit.
				if (exStateCode.Match(t1Data.Substring(0, 2)).Success)
				{
					result = obbebex915DLLBase.obbebex915CardCategory.LICENSE;
					dll.errorVerbage = cardcategoryAsVerbage(result);
					return result;
				}
				if (t1Data.Substring(0, 1) == "B" && exisNumeric.Match(t1Data.Substring(2, 1)).Success)
				{
					result = obbebex915DLLBase.obbebex915CardCategory.FINANCIAL;
					dll.errorVerbage = cardcategoryAsVerbage(result);
					return result;
				}
				if ( t1Data.Length > 12 && exisNumeric.Match(t1Data).Success)
				{
					result = obbebex915DLLBase.obbebex915CardCategory.FINANCIAL;
					dll.errorVerbage = cardcategoryAsVerbage(result);
					return result;
				}
				result = obbebex915DLLBase.obbebex915CardCategory.OTHER;
				dll.errorVerbage = cardcategoryAsVerbage(result);
				return result;
			}	
		}


		/// <summary>
		/// Needs more than one byte of card data. It takes the text after the first "=", skips four
		/// characters and returns the next three: ";1234=25121010000?" gives "101".
		/// </summary>
		internal string getMSRServiceCode()
		{
			if (mglobals.bufferCountPrivateCard <= 1)
			{
				return string.Empty;
			}

			int	at;
			string cardData = Encoding.ASCII.GetString(sph.msgBufferPrivateCard);

			at = cardData.IndexOf("=");
			cardData = cardData.Substring(at + 1);
			cardData = cardData.Substring(4, 3);

			return cardData;
		}

		/// <summary>
		/// Extracts one track (T1, T2 or T3) from the card buffer. It handles two reply layouts,
		/// both only when the text is longer than 16 characters, and returns an empty string for
		/// anything it does not recognize.
		/// </summary>
		internal string ParseCardBytes(string track)
		{
			int		x;
			string	msg;
			string	t1Data = string.Empty;
			string	t2Data = string.Empty;
			string	t3Data = string.Empty;

			if (mglobals.bufferCountPrivateCard <= 1)
			{
				return string.Empty;
			}

			msg = Encoding.ASCII.GetString(sph.msgBufferPrivateCard);

            if (msg.Length > 16)
            {
                // In the "81."/"82." layout the prefix up to the first "." is dropped, and then
                // track 1, track 2, track 3 and a manual-entry field follow, each ended by a
                // byte-28 separator. An empty track gives an empty string.
                if (msg.StartsWith("81.") || msg.StartsWith("82."))
                {

                    x = msg.IndexOf(".");
                    msg = msg.Substring(x + 1);

                    x = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                    // When no separator is present, only VX and P devices asking for T2 get a
                    // result. The text minus its last two characters is wrapped in ";" and "?".
                    if (x == -1)
                    {
                        if ((dll.LIB_TYPE == "VX" || dll.LIB_TYPE == "P") && track == "T2")
                        {
                            t2Data = msg.Substring(0, msg.Length - 2);
                            return ";" + t2Data + "?";
                        }
                    }
                    else
                    {
                        if (x == 0)
                        {
                            t1Data = string.Empty;
                        }
                        else
                        {
                            t1Data = msg.Substring(0, x);
                        }

                        msg = msg.Substring(x + 1);
                        x = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (x == 0)
                        {
                            t2Data = string.Empty;
                        }
                        else
                        {
                            t2Data = msg.Substring(0, x);
                        }

                        msg = msg.Substring(x + 1);
                        x = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        if (x == 0)
                        {
                            t3Data = string.Empty;
                        }
                        else
                        {
                            t3Data = msg.Substring(0, x);
                        }

                        // "AAAAAAAAAA" + FS + "BBBB" + FS + FS + "0" gives T1 "AAAAAAAAAA", T2
                        // "BBBB", an empty T3 and manual-entry field "0".
                        msg = msg.Substring(x + 1);
                        x = msg.IndexOf(Convert.ToChar((byte)28).ToString());
                        string manualEntry;
                        if (x == -1)
                        {
                            manualEntry = msg.Substring(0, 1);
                        }
                        else
                        {
                            manualEntry = msg.Substring(0, x);

                            //chip card try capture
                            msg = msg.Substring(x + 1);
                        }

                        if (track == "T1")
                        {
                            cC.Log("T1 read");
                            return t1Data;
                        }
                        if (track == "T2")
                        {
                            cC.Log("T2 read");
                            return t2Data;
                        }
                        if (track == "T3")
                        {
                            cC.Log("T3 read");
                            return t3Data;
                        }
                        cC.Log("No track");
                        return string.Empty;
                    }
                }
                else if (msg.StartsWith("00;"))
                {
                    // In the "00;" layout the first two characters are dropped and the text is cut
                    // at the first byte 0x03. Tracks then follow in the order track 2, track 1,
                    // track 3, separated by byte 0x1c.
                    int fs = 0;
                    int eot = 0;
                    string t1 = string.Empty;
                    string t2 = string.Empty;
                    string t3 = string.Empty;
                    string t4 = string.Empty;
                    string cardEmu = msg;
                    cardEmu = cardEmu.Remove(0, 2);

                    //Remove extra junk at the end
                    eot = cardEmu.IndexOf("\x03");
                    if (eot >= 0)
                        cardEmu = cardEmu.Remove(eot);

                    if (cardEmu.Length > 1)
                    {
                        //Turn into Ixdara track formatted result
                        eot = cardEmu.IndexOf("\x1c");
                        // A track is kept only when longer than 13 characters, and anything after
                        // its "?" is removed. For ";1234567890123456=2512?xx" the "?" is at 22, so
                        // the text is cut at 23, dropping "xx".
                        if (eot > 13)
                        {
                            t2 = cardEmu.Substring(0, eot);
                            x = t2.IndexOf("?");
                            if (x > 13)
                            {
                                x++;
                                if (x < t2.Length)
                                {
                                    try
                                    {
                                        t2 = t2.Remove(x);
                                    }
                                    catch {; }
                                }
                            }
                        }
                        // The scan position moves past the separator just found, so the next
                        // search starts at the following track.
                        eot++;
                        fs = eot;
                        eot = cardEmu.IndexOf("\x1c", fs);
                        if ((eot - fs) > 13)
                        {
                            t1 = cardEmu.Substring(fs, eot - fs);
                            x = t1.IndexOf("?");
                            if (x > 13)
                            {
                                x++;
                                if (x < t1.Length)
                                {
                                    try
                                    {
                                        t1 = t1.Remove(x);
                                    }
                                    catch {; }
                                }
                            }
                        }
                        eot++;
                        fs = eot;
                        eot = cardEmu.IndexOf("\x1c", fs);
                        if ((eot - fs) > 13)
                        {
                            t3 = cardEmu.Substring(fs, eot - fs);
                            x = t3.IndexOf("?");
                            if (x > 13)
                            {
                                x++;
                                if (x < t3.Length)
                                {
                                    try
                                    {
                                        t3 = t3.Remove(x);
                                    }
                                    catch {; }
                                }
                            }
                        }
                    }
                    cardEmu = null;

                    // Any selector other than T1 or T2 returns the third track.
                    if (track == "T1")
                    {
                        return t1;
                    }
                    if (track == "T2")
                    {
                        return t2;
                    }
                    return t3;
                }

            }
			cC.Log("No track");
			return string.Empty;
		}

		/// <summary>
		/// Returns the text before the first "=", skipping a leading ";": ";1234=25" gives "1234".
		/// Text without "=" gives an empty string.
		/// </summary>
		internal string GetCardPAN(string t2Data)
		{
			if (t2Data == string.Empty) return string.Empty;

			int		x;
			x = t2Data.IndexOf("=", System.StringComparison.Ordinal);

            int start = (t2Data.Substring(0, 1) == ";" ? 1 : 0);
            return (x != -1) ? t2Data.Substring(start, x - start) : string.Empty;
        }

		/// <summary>
		/// Skips the first 11 characters of the PIN buffer and returns the trimmed text up to the
		/// next byte-28 separator. No separator, or an empty buffer count, gives an empty string.
		/// </summary>
		internal string ParsePINBytesEvent()
		{
            if (mglobals.bufferCountPrivatePIN != 0)
			{
				int				x;
				string 			msg = Encoding.ASCII.GetString(sph.msgBufferPrivatePIN);
				cC.Log("PIN data received");
				msg = msg.Substring(11);
				x = msg.IndexOf(Convert.ToChar((byte)28).ToString());
				if (x == -1)
				{
					return string.Empty;
				}
				else
				{
					msg = msg.Substring(0, x);
					msg = msg.TrimEnd();
					return msg;
				}
			}
			else
			{
				return string.Empty;
			}
        }

		/// <summary>
		/// Decodes the PIN reply. Under 10 characters gives an empty string; otherwise a prefix is
		/// skipped and the last two characters are dropped.
		/// </summary>
		internal string ParsePINBytes73()
		{
			string	pin;

			if (mglobals.bufferCountPrivatePIN != 0)
			{
				string msg = Encoding.ASCII.GetString(sph.msgBufferPrivatePIN);
				cC.Log("PIN data received");

                if (msg.Length < 10)
                    pin = "";
                else
                {
                    // A reply starting "710" but not "71000000" is read from index 3, so
                    // "71012345678XY" gives "12345678". Any other reply is read from index 8, so
                    // "71000000ABCDXY" gives "ABCD".
                    if (String.Compare(msg.Substring(0, 3), "710") == 0 && String.Compare(msg.Substring(0, 8), "71000000") != 0)
                    {
                        pin = msg.Substring(3);
                    }

                    else
                        pin = msg.Substring(8);

                    pin = pin.Substring(0, pin.Length - 2);
                }
			    return pin;
			}
			else
			{
				return string.Empty;
			}
		}
		#endregion


        #region Check for Library & XPI

        /// <summary>
        /// Wrapper over RequestIsFormLoaded with the same MX check; the reply stays in the buffers.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType IsFormLoaded(string formName)
        {
            obbebex915DLLBase.obbebex915ErrorType result;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result);
                return result;
            }

            cC.Log("Executing <RequestIsFormLoaded>");

            result = RequestIsFormLoaded(formName);

            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Wrapper over RequestWhatFormLoaded; only the send status is returned.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType WhatFormLoaded()
        {
            obbebex915DLLBase.obbebex915ErrorType result;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <RequestLoadedForm>");

            result = mbase.RequestWhatFormLoaded();

            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        #endregion

        #region Version Methods

        /// <summary>
        /// Sends XVER on MX devices only. VerifyLibrary reads the reply afterwards from the public
        /// buffer.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType MX915Version()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            if (dll.LIB_TYPE.ToUpper() != "MX")
            {
                result = obbebex915DLLBase.obbebex915ErrorType.NOT_SUPPORTED;
                dll.errorVerbage = mbase.errorAsVerbage(result) + " (Device type must be MX series)";
                return result;
            }

            cC.Log("Executing <RequestMX915Version>");

            result = sph.SendAndWait("XVER", string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }

        /// <summary>
        /// Sends D50 with no device check. VerifyLibrary looks for "D51" in the reply.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType EncryptionType()
        {
            obbebex915DLLBase.obbebex915ErrorType result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <RequestEncryptionType>");

            result = sph.SendAndWait("D50", string.Empty);
            dll.errorVerbage = mbase.errorAsVerbage(result);
            return result;
        }
	
		/// <summary>
		/// Logs this assembly's version without its last part and returns SUCCESS, or
		/// INITIALIZATION_ERROR before Initialize. The version is only logged.
		/// </summary>
		internal obbebex915DLLBase.obbebex915ErrorType DLLVersion()
		{
			obbebex915DLLBase.obbebex915ErrorType result;

			cC.Log("Executing <RequestDLLVersion>");

			if ( isInitialized )
			{

                string dllStrVersion = Assembly.GetExecutingAssembly().FullName;
                string[] arrVersion = dllStrVersion.Split(',');
                string[] arrVersion1 = arrVersion[1].Split('=');
                string strVer = arrVersion1[1];
                int ver = strVer.LastIndexOf(".");
                strVer = strVer.Substring(0, ver);
                cC.Log("Dll version: " + strVer);
				
                result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
			}
			else
			{
				result = obbebex915DLLBase.obbebex915ErrorType.INITIALIZATION_ERROR;
			}

			dll.errorVerbage = mbase.errorAsVerbage(result);

			return result;
		}
		/// <summary>
		/// Sends the current client reply through the transaction callback again; as a side effect
		/// the cancelled and outForProcessing flags are cleared.
		/// </summary>
		internal obbebex915DLLBase.obbebex915ErrorType TransactionCallback()
		{
			obbebex915DLLBase.obbebex915ErrorType		result;

			obbebex915AppTransactionReplyCallback(trans.xactReplyToClient);
			result = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
			dll.errorVerbage = mbase.errorAsVerbage(result);
			return result;
		}
		#endregion

        #region  Used By Server

        /// <summary>
        /// Submits the transaction, marks it processed and normalizes the response code. "0", "1"
        /// and "2" pass unchanged, "98" becomes "2", "99" becomes "2" only when
        /// cfg_requireEncryption is "1", and any other code is returned as it is.
        /// </summary>
        internal NorlaZa.DeviceTransactionReply SubmitTransactionRequest(NorlaZa.InternalDeviceTransactionConfig cfg, NorlaZa.DeviceTransactionRequest req,EMV.EncryptedDataType encryptedCardData)
        {
            NorlaZa.DeviceTransactionReply reply = trans.SubmitTransaction(cfg, req, encryptedCardData);
            mbase.hasProcessed = true;

            if (reply.responsecode != "0" && reply.responsecode != "1" && reply.responsecode != "2")
            {
                switch (reply.responsecode)
                {
                    case "99":
                        if (cfg.cfg_requireEncryption == "1")
                            reply.responsecode = "2";
                        break;
                    case "98":
                        reply.responsecode = "2";
                        break;
                }
            }

            return reply;
        }

		#endregion

		#region Error/Verbage Routines

		/// <summary>
		/// Returns the text left by the most recent call that set dll.errorVerbage; a call that
		/// does not set it leaves the earlier text in place.
		/// </summary>
		internal string getLastError()
		{
			return dll.errorVerbage;		
		}
		

		/// <summary>
		/// Looks up the enum member by name and returns its Description attribute. The value passed
		/// must be a named member carrying that attribute; otherwise the array index throws.
		/// </summary>
		internal string errorAsVerbage(Enum error)
		{
			Type type = error.GetType();
			
			System.Reflection.MemberInfo[] memberInfo = type.GetMember(error.ToString());
			    
			//To obtain the description string, we will call the function GetCustomAttributes, which
			//lives in MemberInfo class.
			object[] attrib = memberInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

			//we take the first object inside attrib by default (0). We cast it to DescriptionAttribute and
			//retrieve the Description field.
			return ((System.ComponentModel.DescriptionAttribute)attrib[0]).Description;
		}

		/// <summary>
		/// Same lookup as errorAsVerbage, used for card category values.
		/// </summary>
		private string cardcategoryAsVerbage(Enum cardType)
		{
			Type type = cardType.GetType();

			System.Reflection.MemberInfo[] memberInfo = type.GetMember(cardType.ToString());

			//To obtain the description string, we will call the function GetCustomAttributes, which
			//lives in MemberInfo class.
			object[] attrib = memberInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

			//we take the first object inside attrib by default (0). We cast it to DescriptionAttribute and
			//retrieve the Description field.
			return ((System.ComponentModel.DescriptionAttribute)attrib[0]).Description;
		}
		#endregion

	}
}
