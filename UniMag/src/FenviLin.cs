/*
 * Connects a swipe card reader, driven through the static UniMagSDK events, to the ITaldeToDevice
 * interface and sends swiped track data to a payment gateway through Transact. DeviceInitialize
 * checks that the SDK DLLs are present, subscribes to the SDK events and activates the reader, so
 * it must run before the other members. DeviceConnect either runs AutoConfig or applies a caller's
 * profile, then starts a connect task. A transaction starts a swipe task and, on success, sends
 * the track data to the gateway. Each wait polls a bool flag every 500 ms: the calling thread
 * raises it and an SDK task event handler clears it, while DeviceTransactionCancel sets a shared
 * cancelled flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using NorlaZa;
using UniMagSDK_Desktop;
using TaldeTo;
using System.Threading;

namespace UniMag
{
    /// <summary>
    /// One instance holds one SDK handle, and its flags are shared between the calling thread and
    /// the SDK event threads.
    /// </summary>
    public class FenviLin : NorlaZa.ITaldeToDevice
    {
        public const int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// Stays null until DeviceInitialize runs; CheckHeadPhone, DeviceDisconnect and
        /// DeviceTransactionCancel test it for null before use.
        /// </summary>
        UniMagSDK _um = null;
        public static string version = "1.0.0";

        /// <summary>
        /// Static, so every instance shares it; DeviceUpdateURLs overwrites it, and
        /// ProcessTransaction passes it to Transact and uses it to decide whether to print the sent
        /// and received gateway data.
        /// </summary>
        public static bool debug = false;

        private readonly StringBuilder _sbLog = new StringBuilder();

        /// <summary>
        /// Static and shared by all instances; DeviceInitialize sets both URLs, even to blank
        /// values, and ProcessTransaction copies them into each Transact.
        /// </summary>
        internal static string _statsURL;
        internal static string _transURL;
        /// <summary>
        /// Each of these flags is raised by the calling thread just before an SDK task starts and
        /// is cleared by the matching task event handler; the waiting loops poll them every 500 ms.
        /// </summary>
        private bool AutoConfigInProgress = false;
        private bool ConnectionInProgress = false;
        private bool CardSwipingInProgress = false;
        private bool CardSwipedSuccessfully = false;
        /// <summary>
        /// Raw read buffer from the most recent successful swipe; ProcessTransaction hex-encodes it
        /// into the track data.
        /// </summary>
        private byte[] swiperesponse = null;
        /// <summary>
        /// Holds the most recent AutoConfig retry thread from ConnectTaskEvent; each retry replaces
        /// it.
        /// </summary>
        private Thread m_Thread;
        /// <summary>
        /// Both callbacks hold a caller's delegates only for the length of one
        /// DeviceProcessTransaction call and are reset to null afterwards.
        /// </summary>
        private Action<string> ProgressBar_StatusCallback = null;
        private Action<DeviceTransactionReply> ProcessTransactionCallback = null;
        /// <summary>
        /// Static and set by DeviceInitialize; every SDK event handler calls it without a null
        /// check, so a non-null logCallback is required.
        /// </summary>
        internal static Action<string> loggingCallback;
        /// <summary>
        /// True only while the gateway call in ProcessTransaction runs; DeviceTransactionCancel
        /// refuses to cancel while it is set.
        /// </summary>
        private bool outforprocessing = false;
        /// <summary>
        /// Reset at the start of each transaction, then set by DeviceTransactionCancel or by the
        /// end of the swipe countdown.
        /// </summary>
        private bool cancelled = false;

        /// <summary>
        /// A blank or whitespace URL keeps the previous value, while the debug flag is always
        /// overwritten.
        /// </summary>
        public void DeviceUpdateURLs(bool debug, string statsURL, string transURL, bool usePreconfiguredWebProxy = false, System.Net.IWebProxy webProxy = null)
        {
            if (!String.IsNullOrWhiteSpace(statsURL)) _statsURL = statsURL;
            if (!String.IsNullOrWhiteSpace(transURL)) _transURL = transURL;

            FenviLin.debug = debug;
        }

        /// <summary>
        /// The three DLL checks run before any state changes, so a missing file throws an
        /// ApplicationException naming its full path and leaves the instance untouched.
        /// </summary>
        public void DeviceInitialize(string statsURL, string transURL, DeviceDataLists dataLists,  Action<string> logCallback, bool usePreconfiguredWebProxy = false, System.Net.IWebProxy webProxy = null)
        {
            string slimPath = AppDomain.CurrentDomain.BaseDirectory; // get path
            string frm = slimPath + @"CoreAudioApi.dll";
            if (!File.Exists(frm))
            {
                throw new ApplicationException("'" + frm + "' does not exist.");
            }

            string frm1 = slimPath + @"SetVolumeMax.x86.dll";
            if (!File.Exists(frm1))
            {
                throw new ApplicationException("'" + frm1 + "' does not exist.");
            }

            string frm2 = slimPath + @"UniMagSDK_Desktop.dll";
            if (!File.Exists(frm2))
            {
                throw new ApplicationException("'" + frm2 + "' does not exist.");
            }


            // Unlike DeviceUpdateURLs, this assigns both URLs even when they are blank.
            _statsURL = statsURL;
            _transURL = transURL;
            loggingCallback = logCallback;

            // The SDK events are static, so each initialized instance adds its own handlers;
            // Dispose removes them again.
            UniMagSDK.AttachmentEvent += UniMag_AttachmentEvent;
            UniMagSDK.ConnectEvent += UniMag_ConnectEvent;
            UniMagSDK.TaskEvent += UniMag_TaskEvent;
            UniMagSDK.LogEvent += UniMag_LogEvent;

            // DeviceConnect sets LogFile to false again before each connect task.
            _um = UniMagSDK.UniMag_Activate();
            _um.IgnoreAttachment = true;
            _um.LogFile = false;
            _um.ReaderType = ReaderType.Unimag_II;
        }

        /// <summary>
        /// This handler and the next two only forward SDK notifications to loggingCallback.
        /// </summary>
        public void UniMag_AttachmentEvent(object sender, AttachmentEventArgs args)
        {
            loggingCallback(args.NewAttachmentState ? "UniMag II Attached" : "UniMag II Detached");
        }

        public void UniMag_ConnectEvent(object sender, ConnectionEventArgs args)
        {
            loggingCallback(args.NewConnectionState ? "UniMag II Connected" : "UniMag II Disconnected");
        }

        private void UniMag_LogEvent(object sender, LogEventArgs args)
        {
            loggingCallback(args.Message);
        }

        /// <summary>
        /// Logs every task event and routes only Connect, SwipeDetect, SendCommand and AutoConfig
        /// to a handler; events for other task types are only logged.
        /// </summary>
        public void UniMag_TaskEvent(object sender, TaskEventArgs args)
        {
            string name = Enum.GetName(typeof(TaskType), args.Task);
            loggingCallback("UniMag Task : " + name);

            switch (args.Task)
            {
                case TaskType.Connect:
                    ConnectTaskEvent(args);
                    break;

                case TaskType.SwipeDetect:
                    SwipeTaskEvent(args);
                    break;

                case TaskType.SendCommand:
                    SendCommandTaskEvent(args);
                    break;

                case TaskType.AutoConfig:
                    AutoConfigTaskEvent(args);
                    break;
            }
        }
        /// <summary>
        /// On Success with the reader connected, the active profile is saved. On failure or
        /// timeout, AutoConfig is restarted on a new thread so this SDK callback is not blocked. Every
        /// event but Started ends the task and releases the connection wait in DeviceConnect.
        /// </summary>
        private void ConnectTaskEvent(TaskEventArgs args)
        {
            switch (args.EventType)
            {
                case TaskEventType.Success:
                    if (_um.IsConnected)
                    {
                        // Builds a bare value list such as "<1,15,A,1225,0,H>", unlike the
                        // key=value form from CreateProfileString; the parser in DeviceConnect
                        // accepts both because after_equals returns a piece unchanged when it has
                        // no '='.
                        string strProfilePro = "<" + (_um.Profile.OutputDirection ? "1" : "0") +
                            "," + _um.Profile.OutputFrequency +
                            "," + _um.Profile.OutputWaveType +
                            "," + _um.Profile.Baud +
                            "," + _um.Profile.InputFrequency +
                            "," + _um.Profile.ReaderLevel + ">";

                        // A failure to write the file is only logged, so the connect result still
                        // stands.
                        SetProfile(strProfilePro);

                    }
                    else
                    {
                        // try to start connection again
                        m_Thread = new Thread(new ThreadStart(ThreadProc));
                        m_Thread.Start();
                    }
                    break;

                case TaskEventType.Timeout:
                    loggingCallback("Connection timedout. Remember to maximize the device volume");
                    // try to start connection again
                    m_Thread = new Thread(new ThreadStart(ThreadProc));
                    m_Thread.Start();
                    break;
            }

            if (args.EventType != TaskEventType.Started) ConnectionInProgress = false;
        }

        /// <summary>
        /// FileMode.Create creates or truncates "Profile.pro" in the current working directory,
        /// which may differ from the application base directory checked in DeviceInitialize, so
        /// only the latest profile line remains.
        /// </summary>
        void SetProfile(string strLine)
        {
            try
            {
                FileStream fileStream = new FileStream("Profile.pro", FileMode.Create);
                StreamWriter outputStreamWriter = new StreamWriter(fileStream);
                outputStreamWriter.WriteLine(strLine);
                outputStreamWriter.Close();
                fileStream.Close();
            }
            catch (Exception ex)
            {
                loggingCallback(ex.Message);
            }

        }

        /// <summary>
        /// Does nothing before DeviceInitialize has created the SDK handle.
        /// </summary>
        public void CheckHeadPhone()
        {
            if (_um != null)
                _um.UniMag_CheckHeadphones();
        }

        /// <summary>
        /// Runs on the retry thread from ConnectTaskEvent; it waits 500 ms, then restarts
        /// AutoConfig, whose result arrives through AutoConfigTaskEvent.
        /// </summary>
        private void ThreadProc()
        {
                Thread.Sleep(500);
                _um.UniMag_StartAutoConfig();
        }


        /// <summary>
        /// Makes a byte array readable for the log: tab, newline, carriage return and backslash
        /// become two-character escapes, bytes 0x20 to 0x7E appear as themselves, and any other
        /// byte becomes \x with two lowercase hex digits; for example the bytes 0x41, 0x0D, 0x02
        /// give A\r\x02.
        /// </summary>
        private static string SourceRepr(byte[] bytes)
        {
            StringBuilder result = new StringBuilder();
            foreach (byte b in bytes)
            {
                string c;
                switch (b)
                {
                    case (byte)'\t':
                        c = "\\t";
                        break;
                    case (byte)'\n':
                        c = "\\n";
                        break;
                    case (byte)'\r':
                        c = "\\r";
                        break;
                    case (byte)'\\':
                        c = "\\\\";
                        break;
                    default:
                        if (' ' <= b && b <= '~')
                        {
                            c = char.ConvertFromUtf32(b);
                        }
                        else
                        {
                            c = String.Format("\\x{0:x2}", b);
                        }
                        break;
                }
                result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Two uppercase hex digits per byte with no separator, so the bytes 0x41, 0x0D give
        /// "410D"; this matches the trackdata format ProcessTransaction builds with BitConverter.
        /// </summary>
        private static string Base16Encode(byte[] bytes)
        {
            return String.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Only Success and Timeout change the swipe flags; any other event type leaves the wait in
        /// ProcessTransaction running until its countdown ends.
        /// </summary>
        private void SwipeTaskEvent(TaskEventArgs args)
        {
           loggingCallback(String.Format("SwipeTaskEvent : " + args.EventType.ToString() , new object[0]));

            switch (args.EventType)
            {
                case TaskEventType.Started:
                    if (args.Extras.ContainsKey(TaskEventArgsKey.eventMessage))
                    {
                        loggingCallback("Processing card data");
                    }
                    break;
                case TaskEventType.Success:
                    // The buffer is stored and the success flag is raised before
                    // CardSwipingInProgress is cleared, so the waiting loop sees the result as
                    // soon as it exits; a null buffer is logged as 0 bytes but still counts as a
                    // success.
                    swiperesponse = (byte[])args.Extras[TaskEventArgsKey.readBuffer];
                    loggingCallback(String.Format("Received card swipe data ({0} bytes)",
                        swiperesponse != null ? swiperesponse.Length : 0));
                    CardSwipedSuccessfully = true;
                    CardSwipingInProgress = false;
                    break;

                // The success flag stays false here, so ProcessTransaction replies "Unable to
                // Swipe Card" unless the transaction was also cancelled.
                case TaskEventType.Timeout:
                    loggingCallback("Swipe Timeout");
                    CardSwipingInProgress = false;
                    if (_um != null)
                    {
                        _um.UniMag_Stop();
                    }
                    break;
            }
        }

        /// <summary>
        /// The command type is read from Extras before the switch, so it is looked up for every
        /// event, including ones that are only logged.
        /// </summary>
        private void SendCommandTaskEvent(TaskEventArgs args)
        {
            CommandType commandType = (CommandType)args.Extras[TaskEventArgsKey.commandType];
            string name = Enum.GetName(typeof(CommandType), commandType);
            switch (args.EventType)
            {
                case TaskEventType.Success:
                    var response = (byte[])args.Extras[TaskEventArgsKey.commandResponse];

                    // Logs the response twice, once escaped by SourceRepr and once as hex by
                    // Base16Encode.
                    loggingCallback(String.Format("Received response of {0}: \r\n[{1}]\r\n<{2}>", name, SourceRepr(response), Base16Encode(response)));
                    break;
                case TaskEventType.Timeout:
                    loggingCallback(String.Format("{0} timed out", name));
                    break;
            }
        }

        private void AutoConfigTaskEvent(TaskEventArgs args)
        {
            switch (args.EventType)
            {
                case TaskEventType.Success:
                    loggingCallback("AutoConfig successfully found a profile.");
                
                    //Get the profile that AutoConfig returned
                    Profile profile = (Profile)args.Extras[TaskEventArgsKey.jackProfile];

                    _um.UniMag_DisConnect(); //must disconnect before applying profile
                    //Set the profile that AutoConfig returned
                    _um.Profile = profile;

                    loggingCallback("Applied new profile");
                    break;

                case TaskEventType.Timeout:
                    loggingCallback("AutoConfig timed out. No working profile is found.");
                    break;
            }

            // This is cleared for every AutoConfig event but Started, which also releases the wait
            // in DeviceConnect and allows cancels again.
            if (args.EventType != TaskEventType.Started) AutoConfigInProgress = false;
        }

        #region ITaldeToDevice Members

        /// <summary>
        /// Runs on the caller's thread and blocks through both waits. autodetect is compared in
        /// upper case, so "yes" also selects AutoConfig, and a null autodetect throws into the
        /// outer catch, which returns the exception message.
        /// </summary>
        public DeviceConnectReply DeviceConnect(DeviceConnectRequest req)
        {
            DeviceConnectReply r = new DeviceConnectReply();

            try
            {
                bool bProfileLoaded = false; //check if we can configure the read of the card or not.
                if (req.autodetect.ToUpper() == "YES")
                {
                    //autoconfig
                    try
                    {
                        loggingCallback("starting AutoConfig task");
                        Profile oldProfile = _um.Profile;
                        AutoConfigInProgress = true;
                        _um.UniMag_StartAutoConfig();
                        // This wait has no time limit; it ends only when AutoConfigTaskEvent
                        // handles an event other than Started.
                        while (AutoConfigInProgress)
                        {
                            Thread.Sleep(500); // millisecond
                        }

                        // Only a Success applies a new profile. After a timeout, _um.Profile is
                        // unchanged, so no profile is loaded and the AutoConfig failure is replied.
                        req.profile = CreateProfileString(_um.Profile);

                        bProfileLoaded = _um.Profile != oldProfile;

                    }
                    catch (Exception ex)
                    {
                        // An exception leaves bProfileLoaded false, so the reply becomes
                        // "Autoconfig Failed".
                        _um.UniMag_Stop();
                        loggingCallback("starting AutoConfig task fail : " + ex.Message);
                    }
                }
                else // Use the provided profile
                {
                    // The keys are ignored and only the position of each piece counts: 0
                    // direction, 1 output frequency, 2 wave type, 3 baud, 4 input frequency, 5
                    // level. For example, "<outDir=1,outF=15,outWT=A,baud=1225,inF=0,level=H>"
                    // gives direction true, OutputFrequency 15, wave "A", Baud 1225,
                    // InputFrequency 0 and level "H".
                    string profile = req.profile;  //need to pars out the pieces of the profile
                    //<outDir=1,outF=15,outWT=A,baud=1225,inF=0,level=H>
                    if (profile != "")
                    {
                        string[] p;
                        p = profile.Split(new string[] { "<", ",", ">" }, StringSplitOptions.RemoveEmptyEntries);

                        Profile cp = new Profile();
                        cp.InputFrequency = Int32.Parse(after_equals(p[4]));
                        cp.OutputFrequency = Int32.Parse(after_equals(p[1]));
                        // Any direction value other than "1", such as "0" or "true", gives false.
                        if (after_equals(p[0]) == "1")
                            cp.OutputDirection = true;
                        else
                            cp.OutputDirection = false;
                        
                        cp.OutputWaveType = after_equals(p[2]);
                        cp.Baud = Int32.Parse(after_equals(p[3]));
                        cp.ReaderLevel = after_equals(p[5]);

                        _um.UniMag_DisConnect(); //must disconnect before applying profile

                        _um.Profile = cp;
                        bProfileLoaded = true;
                    }
                }

                // Connecting is attempted only after a profile has been applied by one of the two
                // paths above.
                if (bProfileLoaded)
                {
                    try
                    {
                        _um.LogFile = false;
                        loggingCallback("starting connect task");
                        ConnectionInProgress = true;
                        _um.UniMag_StartConnect();
                        // ConnectTaskEvent clears this flag when the connect task ends. The reply
                        // is Success only when the reader is then connected.
                        while (ConnectionInProgress)
                        {
                            Thread.Sleep(500); // millisecond
                        }

                        // The reply depends only on IsConnected after the wait, not on which event
                        // ended the task.
                        if (_um.IsConnected)
                        {
                            r.response = "Success";
                            r.responsecode = "0";
                            r.description = "Connected to UniMag";
                        }
                        else
                        {
                            r.response = "Error";
                            r.responsecode = "2";
                            r.description = "Connection Failed : The reader did not answer.";
                        }
                    }
                    catch (Exception ex)
                    {
                        _um.UniMag_Stop();
                        loggingCallback("starting connect task failed : " + ex.Message);

                        r.response = "Error";
                        r.responsecode = "2";
                        r.description = "Connection Failed : " + ex.Message;
                    }
                }
                else
                {
                    r.response = "Error";
                    r.responsecode = "2";
                    // With autodetect "NO" and an empty profile, the description reads "Connection
                    // Failed : Profile Load Failed."
                    r.description = "Connection Failed : " + ((req.autodetect.ToUpper() == "YES")? "Autoconfig " : "Profile Load" ) + " Failed.";
                }
            }
            catch (Exception ex)
            {
                r.response = "Error";
                r.responsecode = "2";
                r.description = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Writes the six fields in the order the DeviceConnect parser reads them, for example
        /// "&lt;outDir=1,outF=15,outWT=A,baud=1225,inF=0,level=H&gt;", so the result can be passed
        /// back in as req.profile.
        /// </summary>
        private string CreateProfileString(Profile p)
        {
            return "<outDir=" + (p.OutputDirection ? "1" : "0") + ",outF=" + p.OutputFrequency.ToString() + ",outWT=" + p.OutputWaveType + ",baud=" + p.Baud.ToString() +
                ",inF=" + p.InputFrequency.ToString() + ",level=" + p.ReaderLevel + ">";

        }

        /// <summary>
        /// Returns the text after the first '=': "baud=1225" gives "1225", "a=b=c" gives "b=c",
        /// "x=" gives an empty string, and a piece without '=' is returned unchanged.
        /// </summary>
        private string after_equals(string p)
        {
            if (p.Contains("="))
            {
                int pos = p.IndexOf('=');
                return p.Substring(pos + 1);
            }
            else
            {
                return p;
            }
        }


        /// <summary>
        /// Reports success even when DeviceInitialize never ran and there was nothing to
        /// disconnect.
        /// </summary>
        public DeviceDisconnectReply DeviceDisconnect()
        {
            DeviceDisconnectReply r = new DeviceDisconnectReply();

            try
            {
                if (_um != null)
                {
                    _um.UniMag_DisConnect();
                }

                r.response = "Success";
                r.responsecode = "0";
                r.description = "Disconnected";

            }
            catch (Exception ex)
            {
                r.response = "Error";
                r.responsecode = "2";
                r.description = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Refuses at once by calling replyCallback with an error reply on the caller's thread; the
        /// reader is not touched.
        /// </summary>
        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            DeviceTransactionReply r = new DeviceTransactionReply();

            r.response = "Error";
            r.responsecode = "2";
            r.description = "Keyed transactions cannot be performed on this device.  Please enter a cardnumber on the screen.";

            replyCallback(r);
        }

        /// <summary>
        /// Copies the caller's settings into the internal config but sets the manual-entry,
        /// address, zip and CVV2 prompts to "0" whatever the caller asked for.
        /// </summary>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            InternalDeviceTransactionConfig c = new InternalDeviceTransactionConfig();

            c.cfg_cashback =            cfg.cfg_cashback;
            c.cfg_contactlessMode =     cfg.cfg_contactlessMode;
            c.cfg_credit =              cfg.cfg_credit;
            c.cfg_emvEnabled =          cfg.cfg_emvEnabled;
            c.cfg_gift =                cfg.cfg_gift;
            c.cfg_PINdebit =            cfg.cfg_PINdebit;
            c.cfg_receipt =             cfg.cfg_receipt;
            c.cfg_signature =           cfg.cfg_signature;
            c.cfg_surcharge =           cfg.cfg_surcharge;
            c.cfg_swipeEnabled =        cfg.cfg_swipeEnabled;
            c.cfg_tip =                 cfg.cfg_tip;
            c.cfg_totals =              cfg.cfg_totals;
            c.cfg_emvConnectivityStatus = cfg.cfg_emvConnectivityStatus;
            c.cfg_emvMerchantDecision = cfg.cfg_emvMerchantDecision;

            c.cfg_manualEnabled = "0";
            c.cfg_addressprompt = "0";
            c.cfg_zipprompt = "0";
            c.cfg_cvv2prompt = "0";

            DeviceProcessTransaction(c, req, replyCallback, statusCallback);
        }


        /// <summary>
        /// Runs synchronously and calls transactionCallback once with the reply from
        /// ProcessTransaction. Because cancelled is reset first, a cancel issued before this call
        /// has no effect on the new transaction.
        /// </summary>
        private void DeviceProcessTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> transactionCallback, Action<string> statusCallback)
        {
            cancelled = false;

            ProgressBar_StatusCallback = statusCallback;
            ProcessTransactionCallback = transactionCallback;

            DeviceTransactionReply r = ProcessTransaction(req);
            transactionCallback(r);
            ProcessTransactionCallback = null ;
            ProgressBar_StatusCallback = null ;
        }

        /// <summary>
        /// Pass-through and capability queries are not supported and return null, so callers get no
        /// reply object.
        /// </summary>
        public DevicePassThroughReply DevicePassThrough(string command, Action<string> responseCallback)
        {                       
            return null;
        }

        public DeviceCapabilitiesReply DeviceGetCapabilities()
        {
            return null;
        }

        /// <summary>
        /// UniMag_Stop is called even when the cancel is refused, so a refused cancel still stops
        /// the reader. Setting cancelled ends the swipe wait at its next 500 ms check.
        /// </summary>
        public DeviceTransactionCancelReply DeviceTransactionCancel()
        {
            DeviceTransactionCancelReply r = new DeviceTransactionCancelReply();

            if (_um != null)
            {
                _um.UniMag_Stop();
            }

            if (!outforprocessing && !AutoConfigInProgress)
            {
                r.response = "Success";
                r.responsecode = "0";
                r.description = "Cancelled";

                cancelled = true;

            }
            else
            {
                // The refusal uses responsecode "1", unlike the "2" used by the error replies.
                r.response = "Fail";
                r.responsecode = "1";
                r.description = "Cannot cancel transaction at this time.";
            }

            return r;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the gateway request, waits for a swipe, then sends the hex track data; each
        /// failure returns an error reply with responsecode "2" instead of throwing.
        /// </summary>
        private DeviceTransactionReply ProcessTransaction(DeviceTransactionRequest req)
        {
            Transact cp = new Transact();
            DeviceTransactionReply r = new DeviceTransactionReply();

            if (!cancelled)
            {
                // req is converted into the gateway request through a string dictionary.
                Dictionary<string, string> d = Converters.FromObjectToDictionary(req);

                Transact.ProcessTransactionRequest rs = new Transact.ProcessTransactionRequest();
                rs = (Transact.ProcessTransactionRequest)Converters.FromDictionaryToObject(d, rs);

                // When the username equals the client id as text and no clerk is named, the clerk
                // name becomes "ADMIN".
                if (rs.username == rs.clientid.ToString() && String.IsNullOrWhiteSpace(rs.clerkname))
                    rs.clerkname = "ADMIN";

                rs.devicemake = "IxdaRa";

                // gateid is copied only for CREDIT, VOID and FORCE, compared in upper case; other
                // types keep whatever the conversion produced.
                if (req.transtype.ToUpper() == "CREDIT" || req.transtype.ToUpper() == "VOID" || req.transtype.ToUpper() == "FORCE")
                {
                    rs.gateid = req.gateid;
                }

                rs.emvmode = req.emvmode;
                rs.postype = req.postype;

                    cp.debug = debug;
                    cp.transURL = _transURL;
                    cp.statsURL = _statsURL;

                if (ProgressBar_StatusCallback != null)
                {
                   
                    ProgressBar_StatusCallback("Swipe Card");
                }

                // The countdown allows 120 polls of 500 ms, about 60 seconds, and shows loop/2 as
                // seconds: 120 shows "Swipe : 60", then 119 and 118 both show 59, and so on.
                int loop;
                try
                {
                    CardSwipedSuccessfully = false;
                    loggingCallback("starting Swipe card task");
                    // The flag is raised before the swipe task starts, so an event that fires at
                    // once still ends the wait.
                    CardSwipingInProgress = true;
                    _um.UniMag_SwipeCard();
                  
                    loop = 120; 

                    // Exits when SwipeTaskEvent clears the flag, when DeviceTransactionCancel sets
                    // cancelled, or when the countdown does.
                    while (CardSwipingInProgress && !cancelled)
                    {
                        if (ProgressBar_StatusCallback != null)
                            ProgressBar_StatusCallback("Swipe : " + (loop / 2).ToString());

                        loop--;

                        // Running out of time is recorded as a cancel, so a swipe timeout here
                        // replies "Transaction Cancelled" rather than "Unable to Swipe Card".
                        if (loop < 1)
                        {
                            cancelled = true;
                        }

                        Thread.Sleep(500); //milliseconds
                    }

                    if (CardSwipedSuccessfully)
                    {
                        // Gives uppercase hex without dashes, for example the bytes 0x25, 0x42
                        // become "2542"; a null buffer throws here, and the catch below marks the
                        // swipe as failed.
                        rs.trackdata = BitConverter.ToString(swiperesponse).Replace("-", "");
                    }
                    else
                    {
                        if (cancelled)
                        {
                            r.response = "Error";
                            r.responsecode = "2";
                            r.description = "Transaction Cancelled";
                            return r;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _um.UniMag_Stop();
                    loggingCallback("starting Swipe card task fail : " + ex.Message);
                    CardSwipedSuccessfully = false;
                }

                if (ProgressBar_StatusCallback != null) ProgressBar_StatusCallback("Processing...");

                Transact.ProcessTransactionReply s = null;

                //send the swiped card and complete transaction
                if (!CardSwipedSuccessfully)
                {
                    r.response = "Error";
                    r.responsecode = "2";
                    r.description = "Unable to Swipe Card";
                }
                else
                {
                    if (cancelled)
                    {
                        r.response = "Error";
                        r.responsecode = "2";
                        r.description = "Transaction Cancelled";
                    }
                    else
                    {
                        // outforprocessing is true only around the gateway call, so
                        // DeviceTransactionCancel refuses to cancel during it; the 90 is the
                        // timeout passed to Transact.
                        outforprocessing = true;
                        s = cp.ProcessTransaction(rs, 90); // timeout of 90 seconds 
                        outforprocessing = false;

                        if (_um != null)
                        {
                            _um.UniMag_Stop();
                        }

                        // A null gateway reply leaves r without any response fields set.
                        if (s != null)
                        {
                            r.response = s.response;
                            r.responsecode = s.responsecode;
                            r.description = s.description;
                            r.responseurl = s.responseurl;
                            r.approved = s.approved;
                            r.authcode = s.authcode;
                            r.cvv2reply = s.cvv2reply;
                            r.avsreply = s.avsreply;
                            r.gateid = s.gateid;
                            r.bankid = s.bankid;
                            r.corporatecardindicator = s.corporatecardindicator;
                            r.invoiceno = s.invoiceno;
                            r.firstname = s.firstname;
                            r.lastname = s.lastname;
                            r.cardtype = s.cardtype;
                            r.last4 = s.last4;
                            r.expmonth = s.expmonth;
                            r.expyear = s.expyear;
                            r.processor_token = s.processor_token;

                            r.approvedhsaamt = s.approvedhsaamt;
                            r.approvedamt = s.approvedamt;
                            r.bal = s.bal;
                            // Entry mode and the keyed flag are fixed, because the track data here
                            // always comes from a swipe.
                            r.entrymode = "Swiped";

                            r.keyed = "no";


                            // Prints the raw gateway exchange to the debug output only when the
                            // static debug flag is on.
                            if (debug)
                            {
                                System.Diagnostics.Debug.Print("Sent: " + s.senddata);
                                System.Diagnostics.Debug.Print("Recv: " + s.recvdata);
                            }
                        }
                    }
                }

            }
            else
            {
                // Reached only if cancelled is already set when ProcessTransaction starts.
                r.response = "Error";
                r.responsecode = "2";
                r.description = "Transaction Cancelled";
            }

            return r;
        }

        #endregion

        #region ITaldeToDevice Members

        /// <summary>
        /// Configure and download are accepted without doing anything and without calling either
        /// callback.
        /// </summary>
        public void DeviceConfigure(string xml, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
        }

        public void DeviceDownload(byte[] data, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
        }

        /// <summary>
        /// These four overloads ignore the IIAS callbacks and forward to the matching overload
        /// without them.
        /// </summary>
        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            DeviceProcessTransaction(cfg, req, replyCallback, statusCallback);
        }

        public void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback)
        {
            DeviceProcessTransaction(cfg, req, replyCallback, statusCallback);
        }

        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback)
        {
            DeviceProcessKeyedTransaction(cfg, req, replyCallback, statusCallback);
        }

        public void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback)
        {
            DeviceProcessKeyedTransaction(cfg, req, replyCallback, statusCallback);
        }

        /// <summary>
        /// Deferred amounts are ignored.
        /// </summary>
        public void DeviceSetDeferredAmount(DeviceDeferredAmountRequest deferredAmount)
        {
        }

        // The reader has no reset, reboot or forms: each is refused with an error reply, as a keyed
        // transaction is, so a caller waiting for the reply gets one.
        public DeviceResetReply Reset()
        {
            return new DeviceResetReply { response = "Error", responsecode = "2", description = "Reset cannot be performed on this device." };
        }

        public DeviceRebootReply Reboot()
        {
            return new DeviceRebootReply { response = "Error", responsecode = "2", description = "Reboot cannot be performed on this device." };
        }

        public void DeviceProcessFormStart(DeviceFormRequest formRequest, Action<DeviceFormReplyBase> formCallback)
        {
            formCallback(new DeviceFormReplyBase { response = "Error", responsecode = "2", description = "Forms cannot be shown on this device." });
        }

        /// <summary>
        /// Form update, line item and end are no-ops, because DeviceProcessFormStart already
        /// refuses forms.
        /// </summary>
        public void DeviceProcessFormUpdate(DeviceFormRequest formRequest)
        {
        }

        public void DeviceProcessFormLineItem(DeviceFormLineItemRequest formLineItemRequest)
        {
        }

        public void DeviceProcessFormEnd()
        {
        }

        // Detaches the handlers DeviceInitialize attached to the static SDK events, so a new instance
        // made on reconnect does not log every event twice.
        public void Dispose()
        {
            UniMagSDK.AttachmentEvent -= UniMag_AttachmentEvent;
            UniMagSDK.ConnectEvent -= UniMag_ConnectEvent;
            UniMagSDK.TaskEvent -= UniMag_TaskEvent;
            UniMagSDK.LogEvent -= UniMag_LogEvent;
        }

        #endregion
    }
}
