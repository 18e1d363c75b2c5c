using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Threading;
using NorlaZa;

namespace ObviRio
{
    /// <summary>
    /// Client for the gateway's wsdevice.asmx endpoints. Each public call builds an XML request,
    /// posts it to ServiceUrl plus an endpoint path, and parses the reply. Failures come back as
    /// reply objects, not exceptions.
    /// </summary>
    public class PosVpnApi : IPosVpnApi
    {
        /// <summary>
        /// Fills devicemake and devicemodel on locally built error replies, so callers can read
        /// those fields without a null check.
        /// </summary>
        const string Unknown = "unknown";
        string _serviceUrl;
        /// <summary>
        /// Logging starts on. Turning it off swaps WriteLog for a no-op on the next call; the
        /// stored callback is kept.
        /// </summary>
        bool _logEnabled = true;

        //POSVPN production server
        const string PRODUCTION_URL = "https://gateway.example/";
        //POSVPN test server
        const string TEST_URL = "http://test-gateway.example/";

        //POSVPN production server path, default
        const string URL_PATH_DEFAULT = "device_driver/";
        //POSVPN production server path for RBA-16
        const string URL_PATH_RBA16 = "device_driver/";
        //POSVPN production server path for RBA-22
        const string URL_PATH_RBA22 = "device_driver_rba22/";
        //POSVPN production server path for XPI-5200
        const string URL_PATH_IXDARA5200 = "device_driver/";
        //POSVPN production server path for XPI-5400
        const string URL_PATH_IXDARA5400 = "device_driver_ixdara5300/";
        //POSVPN production server path for UPP
        const string URL_PATH_UPP = "device_driver/";

        /// <summary>
        /// Set in the constructor; a caller may point it at another server, as ElleLio's
        /// VPNURLOverride does. Every endpoint URL is this value plus a relative path, so it must
        /// end with a slash.
        /// </summary>
        public string ServiceUrl
        {
            get { return _serviceUrl; }
            set { _serviceUrl = value; }
        }

        public bool LogEnabled
        {
            get { return _logEnabled; }
            set { _logEnabled = value; }
        }

        /// <summary>
        /// Never null after construction, because the constructor puts a no-op in place of a null
        /// callback.
        /// </summary>
        private readonly Action<string> _writeLog;

        /// <summary>
        /// Read again on each call, so a change to LogEnabled takes effect on the next request.
        /// This includes the callback handed to Http.Post, which is captured per request.
        /// </summary>
        private Action<string> WriteLog => LogEnabled ? _writeLog : (s => { });


        /// <summary>
        /// deviceDllClass picks the server path and isTestingServer picks the base host. Neither
        /// is kept; only ServiceUrl itself can be set again.
        /// </summary>
        public PosVpnApi(string deviceDllClass, bool isTestingServer = false, Action<string> writeLog = null)
        {
            //NOTE: writeLog is set before we call GetServiceUrl so it can possibly log anything

            _writeLog = writeLog ?? (s => { });

            // Must follow the _writeLog assignment. WriteLog would otherwise hand back a null
            // delegate, and any logging during URL selection would throw.
            ServiceUrl = GetServiceUrl(deviceDllClass, isTestingServer);
        }

        /// <summary>
        /// Maps a device class name to a server path, ignoring case. Null, empty or unrecognized
        /// names all fall back to the default path. For example, "ixdara xpi-5400" on the test
        /// server gives TEST_URL + "device_driver_ixdara5300/".
        /// </summary>
        private string GetServiceUrl(string deviceDllClass, bool isTestingServer)
        {
            string baseUrl = isTestingServer ? TEST_URL : PRODUCTION_URL;
            // Checked before the Equals calls, so a null name never reaches them.
            if (string.IsNullOrEmpty(deviceDllClass))
                return baseUrl + URL_PATH_DEFAULT;
            // Tested before the plain "Ingenico" alias so the RBA-22 path is chosen for this exact
            // name. Each test is a whole-string match, so the order matters only if two names
            // collide.
            if (deviceDllClass.Equals("Ingenico RBA-22", StringComparison.OrdinalIgnoreCase))
                return baseUrl + URL_PATH_RBA22;
            if (deviceDllClass.Equals("Ingenico", StringComparison.OrdinalIgnoreCase)
                || deviceDllClass.Equals("Ingenico RBA-16", StringComparison.OrdinalIgnoreCase))
                return baseUrl + URL_PATH_RBA16;
            if (deviceDllClass.Equals("Ixdara", StringComparison.OrdinalIgnoreCase)
                || deviceDllClass.Equals("Ixdara XPI-5200", StringComparison.OrdinalIgnoreCase))
                return baseUrl + URL_PATH_IXDARA5200;
            if (deviceDllClass.Equals("Ixdara XPI-5400", StringComparison.OrdinalIgnoreCase))
                return baseUrl + URL_PATH_IXDARA5400;
            // Both spellings, with and without the space, are accepted for the same device.
            if (deviceDllClass.Equals("RalteRen", StringComparison.OrdinalIgnoreCase)
                || deviceDllClass.Equals("RalteRen", StringComparison.OrdinalIgnoreCase))
                return baseUrl + URL_PATH_UPP;
            // Any unmatched name gets the default path with no error or log entry, so a misspelled
            // class name fails quietly.
            return baseUrl + URL_PATH_DEFAULT;
        }

        /// <summary>
        /// Tests the connection to the attached pinpad device and returns its make and model.
        /// </summary>
        public DeviceConnectTestReply ConnectTest(DeviceConnectRequest request, CancellationToken cancellationToken)
        {
            // Reset and Reboot also go through this method. All three send the same connect-test
            // request body and differ only in the endpoint path.
            return SendDeviceConnectRequest("ConnectTest", "wsdevice.asmx/ConnectTest", request, cancellationToken);
        }

        /// <summary>
        /// For RBA Devices this method stops any pending transaction (tells the attached RBA pinpad Core to abort the current transaction)
        /// For Non RBA Devices this method does not exist.
        /// Usually Called at the start of a cashier shift to make sure any hanging transaction at end of night or weekend is killed off.
        /// This method Never returns an error, it call be called over and over and is harmless.
        /// Not 100% sure what it does when a transaction has hung for some time at a merchant?
        /// It might kill the transaction at the Pinpad device but return an error to the cashier system (because transaction already timed out?), 
        /// so case this call gets called when another transaction is already running.
        /// So, only call when sure no transaction is running at the client (like at client system startup)
        /// Response XML Diagram:
        /// <DeviceConnectionOK version="1.02">
        ///     <response>SUCCESS</response>
        ///     <responsecode>0</responsecode>
        ///     <description>Ingenico RBA-16 Reset Completed Successfully.</description>
        ///     <devicemake>Terminal Industries</devicemake>
        ///     <devicemodel>IM 15 / RBA 16</devicemodel>
        ///     <responseurl>internal</responseurl>
        /// </DeviceConnectionOK>
        /// </summary>
        public DeviceConnectReply Reset(DeviceConnectRequest request, CancellationToken cancellationToken)
        {
            // The gateway reply has the same shape for all three calls. It is parsed as
            // DeviceConnectTestReply and then copied by property into the narrower
            // DeviceConnectReply type.
            return SendDeviceConnectRequest("Reset", "wsdevice.asmx/Reset", request, cancellationToken)
                .ConvertPropertiesTo<DeviceConnectReply, DeviceConnectTestReply>();
        }

        /// <summary>
        ///  For RBA Devices this method tells the attached RBA pinpad core to do an immediate core reboot.
        ///  This will immediately abort a transaction and tell the core to re-load and restart over;
        ///  Usually done just after a hole in multiple retrys when configuring the attached device at the register.
        ///  For Non RBA Devices this method does not exist.
        ///  Response XML Diagram:
        ///  <DeviceConnectionOK version="1.02">
        ///      <response>SUCCESS</response>
        ///     <responsecode>0</responsecode>
        ///      <description>Ingenico RBA-16 Reboot Completed Successfully.  Please Wait for core reload</description>
        ///      <devicemake>Terminal Industries</devicemake>
        ///      <devicemodel>IM 15 / RBA 16</devicemodel>
        ///      <responseurl>internal</responseurl>
        /// </ DeviceConnectionOK >
        /// </summary>
        public DeviceConnectReply Reboot(DeviceConnectRequest request, CancellationToken cancellationToken)
        {
            // Same parse-then-convert route as Reset, so locally built error replies are converted
            // the same way.
            return SendDeviceConnectRequest("Reboot", "wsdevice.asmx/Reboot", request, cancellationToken)
                .ConvertPropertiesTo<DeviceConnectReply, DeviceConnectTestReply>();
        }

        /// <summary>
        /// Shared body for ConnectTest, Reset and Reboot. callerName only prefixes log lines. This
        /// method never throws. Cancellation and all other exceptions become an "Error" reply with
        /// responsecode "2" and the URL that was tried.
        /// </summary>
        private DeviceConnectTestReply SendDeviceConnectRequest(string callerName, string urlPath, DeviceConnectRequest request, CancellationToken cancellationToken)
        {
            // Computed outside the try so the error replies below can report which URL was
            // attempted.
            var url = ServiceUrl + urlPath;
            try
            {
                // Each call logs Starting, then at most one of Cancelled or Exception, and
                // Finished from the finally block in every case.
                WriteLog(callerName + ": Starting.");

                // Serialized without indentation so the body is sent as a single line.
                var requestXml = RequestBuilder.BuildConnectTestRequest(request)
                    .ToString(SaveOptions.DisableFormatting);

                // Request and accepted content types are both XML. The token is passed through, so
                // a cancel surfaces as OperationCanceledException and is caught below.
                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                // A parse failure on a malformed reply is caught by the general handler below,
                // just like a network error.
                return ResponseParser.Parse<DeviceConnectTestReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                // This catch must stay ahead of the general Exception handler.
                // OperationCanceledException derives from Exception and would otherwise be
                // reported as "Exception: ...".
                WriteLog(callerName + ": Cancelled, exiting.");
                // responsecode "2" is used for both cancellation and other failures. The
                // description is what tells them apart.
                return new DeviceConnectTestReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled",
                    responseurl = url,
                    devicemake = Unknown,
                    devicemodel = Unknown
                };
            }
            catch (Exception e)
            {
                // The full exception, including its stack trace, goes to the log. The reply
                // carries only the message.
                WriteLog(callerName + ": Exception: " + Environment.NewLine + e);
                return new DeviceConnectTestReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message,
                    responseurl = url,
                    devicemake = Unknown,
                    devicemodel = Unknown
                };
            }
            finally
            {
                // Runs after the return value has been built, so "Finished" is logged after any
                // catch-block log line.
                WriteLog(callerName + ": Finished.");
            }
        }

        /// <summary>
        /// Does a synchronous process transaction and reams out the answer (hold stuff until a response is had from the Pinpad device in POSVPN
        /// this can be a long time, sometimes over 2 minutes on a busy night!
        /// This is mostly obsolete, as the newer API return a response right away with a GUID to look for, and then allow you to poll for the
        /// request in a non blocking mode till the transaction is done on the pinpad device (CheckTransactionStatus()
        /// the advantage of this method is it only takes one call and then blocks till finished.
        /// note that the transaction is still multi tasked locally on POSVPN so at any time the line can be discontinued with a CancelTransaction call
        /// </summary>
        public DeviceTransactionReply ProcessTransaction(DeviceConnectRequest connectRequest,
            DeviceTransactionConfig transactionConfig,
            DeviceTransactionRequest transactionRequest,
            CancellationToken cancellationToken)
        {
            // Blocking form. The reply arrives only when the gateway finishes, so choose a
            // cancellationToken or timeout that allows for long waits.
            return SendProcessTransactionRequest("ProcessTransaction",
                "wsdevice.asmx/ProcessTransaction",
                connectRequest,
                transactionConfig,
                transactionRequest,
                cancellationToken);
        }

        /// <summary>
        /// Keyed variant. It differs only in the config type and the endpoint path, and reuses the
        /// same request builder.
        /// </summary>
        public DeviceTransactionReply ProcessKeyedTransaction(DeviceConnectRequest connectRequest,
            DeviceKeyedTransactionConfig transactionKeyedConfig,
            DeviceTransactionRequest transactionRequest,
            CancellationToken cancellationToken)
        {
            return SendProcessTransactionRequest("ProcessKeyedTransaction",
                "wsdevice.asmx/ProcessKeyedTransaction",
                connectRequest,
                transactionKeyedConfig,
                transactionRequest,
                cancellationToken);
        }

        /// <summary>
        /// Takes the config as object so plain and keyed configs share one body. RequestBuilder
        /// must accept both types. Error handling matches SendDeviceConnectRequest.
        /// </summary>
        private DeviceTransactionReply SendProcessTransactionRequest(string callerName,
            string urlPath,
            DeviceConnectRequest connectRequest,
            object transactionKeyedConfig,
            DeviceTransactionRequest transactionRequest,
            CancellationToken cancellationToken)
        {
            var url = ServiceUrl + urlPath;
            try
            {
                WriteLog(callerName + ": Starting.");

                // The same builder is used for plain and keyed configs. The endpoint path is what
                // tells the server which kind it is.
                var requestXml = RequestBuilder.BuildProcessTransactionRequest(connectRequest,
                        transactionKeyedConfig,
                        transactionRequest)
                    .ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<DeviceTransactionReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog(callerName + ": Cancelled, exiting.");
                return new DeviceTransactionReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled",
                    responseurl = url
                };
            }
            catch (Exception e)
            {
                WriteLog(callerName + ": Exception: " + Environment.NewLine + e);
                return new DeviceTransactionReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message,
                    responseurl = url
                };
            }
            finally
            {
                WriteLog(callerName + ": Finished.");
            }
        }

        /// <summary>
        /// does the transaction processing and returns right away with a guid to use to tell POSVPN to stop it if needed, or to check on the status
        /// this method is better if building SAAS clients; 
        /// async returns right away, but does not do any real transaction processing,
        /// so the system is not hung for up to several minutes on a busy night
        /// just calls to CheckTransactionStatus() often until the status count gets back to -2 = TRANS_EXIT, which indicates done
        /// </summary>
        public DeviceTransactionAsyncReply ProcessTransactionAsync(DeviceConnectRequest connectRequest,
            DeviceTransactionConfig transactionConfig,
            DeviceTransactionRequest transactionRequest,
            CancellationToken cancellationToken)
        {
            // Returns once the gateway accepts the job. Poll CheckTransactionStatus with the
            // returned guid until it reports done.
            return SendProcessTransactionAsyncRequest("ProcessTransactionAsync",
                "wsdevice.asmx/ProcessTransactionAsync",
                connectRequest,
                transactionConfig,
                transactionRequest,
                cancellationToken);
        }

        public DeviceTransactionAsyncReply ProcessKeyedTransactionAsync(DeviceConnectRequest connectRequest,
            DeviceKeyedTransactionConfig transactionKeyedConfig,
            DeviceTransactionRequest transactionRequest,
            CancellationToken cancellationToken)
        {
            // Keyed variant of the non-blocking call, with the same request body shape as
            // ProcessKeyedTransaction.
            return SendProcessTransactionAsyncRequest("ProcessKeyedTransactionAsync",
                "wsdevice.asmx/ProcessKeyedTransactionAsync",
                connectRequest,
                transactionKeyedConfig,
                transactionRequest,
                cancellationToken);
        }

        /// <summary>
        /// Same request building as SendProcessTransactionRequest, but parsed as an async reply.
        /// Locally built error replies have no responseurl, unlike the blocking form.
        /// </summary>
        private DeviceTransactionAsyncReply SendProcessTransactionAsyncRequest(string callerName,
            string urlPath,
            DeviceConnectRequest connectRequest,
            object transactionKeyedConfig,
            DeviceTransactionRequest transactionRequest,
            CancellationToken cancellationToken)
        {
            var url = ServiceUrl + urlPath;
            try
            {
                WriteLog(callerName + ": Starting.");

                var requestXml = RequestBuilder.BuildProcessTransactionRequest(connectRequest,
                        transactionKeyedConfig,
                        transactionRequest)
                    .ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                // Callers should check response before using the guid in this reply. The error
                // replies below never set it.
                return ResponseParser.Parse<DeviceTransactionAsyncReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog(callerName + ": Cancelled, exiting.");
                return new DeviceTransactionAsyncReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog(callerName + ": Exception: " + Environment.NewLine + e);
                return new DeviceTransactionAsyncReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog(callerName + ": Finished.");
            }
        }

        /// <summary>
        /// Use for the non-async transaction; to abort the processing at Pinpad by closing device and re-connecting
        /// note, because of security, any device must be paired with the attached VPN account for this to work.
        /// </summary>
        public DeviceCancelTransactionReply CancelTransaction(DeviceCancelTransactionRequest request, CancellationToken cancellationToken)
        {
            // Every method below repeats one pattern: URL outside the try, Starting/Finished
            // logging, and cancellation or exceptions turned into an "Error" reply with
            // responsecode "2".
            var url = ServiceUrl + "wsdevice.asmx/CancelTransaction";
            try
            {
                WriteLog("CancelTransaction: Starting.");

                var requestXml = RequestBuilder.BuildCancelTransactionRequest(request)
                    .ToString(SaveOptions.DisableFormatting);

                // A cancel request can itself be cancelled through the token. The gateway-side
                // transaction is then left as it was.
                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<DeviceCancelTransactionReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("CancelTransaction: Cancelled, exiting.");
                return new DeviceCancelTransactionReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled",
                    responseurl = url
                };
            }
            catch (Exception e)
            {
                WriteLog("CancelTransaction: Exception: " + Environment.NewLine + e);
                return new DeviceCancelTransactionReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message,
                    responseurl = url
                };
            }
            finally
            {
                WriteLog("CancelTransaction: Finished.");
            }
        }

        /// <summary>
        /// For async transactions at POSVPN this function can be called to 
        /// search for the guid used to request the transaction, and return the current state of the job
        /// returns with <reply_status>-2</reply_status><description>TRANS_EXIT</description> indicates done.
        /// </summary>
        public DeviceTransactionStatusReply CheckTransactionStatus(DeviceTransactionStatusRequest request, CancellationToken cancellationToken)
        {
            // Meant for repeated polling. Each poll logs Starting and Finished, so frequent
            // polling with logging on produces many log lines.
            var url = ServiceUrl + "wsdevice.asmx/CheckTransactionStatus";
            try
            {
                WriteLog("CheckTransactionStatus: Starting.");

                // The request carries the guid returned by the async start call.
                var requestXml = RequestBuilder.BuildCheckTransactionStatusRequest(request).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<DeviceTransactionStatusReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("CheckTransactionStatus: Cancelled, exiting.");
                return new DeviceTransactionStatusReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled",
                    responseurl = url
                };
            }
            catch (Exception e)
            {
                WriteLog("CheckTransactionStatus: Exception: " + Environment.NewLine + e);
                return new DeviceTransactionStatusReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message,
                    responseurl = url
                };
            }
            finally
            {
                WriteLog("CheckTransactionStatus: Finished.");
            }
        }

        /// <summary>
        /// if running kiosk software pinepad, and a connection to pinpad device is maintained at the accont by VPN IP,
        /// you can use this method to get a list of whatever IDs are attached at the merchant account
        /// Response XML Diagram:
        /// Any responses: <datablock><VPN1>8e1b460c-cd3c-43f1-9104-a6b387fc4df8</VPN1><VPN2>cc5ccac1-7cee-4a7a-8373-872ce5416d5b</VPN2></datablock>
        /// </summary>
        public GetClientVpnIdsReply GetClientVpnIds(ClientCredentialsRequest request, CancellationToken cancellationToken)
        {
            // The server path uses "VPNIDs" capitalization, unlike the C# method name. Keep it as
            // is when editing the path.
            var url = ServiceUrl + "wsdevice.asmx/GetClientVPNIDs";
            try
            {
                WriteLog("GetClientVpnIds: Starting.");

                // The request carries only client credentials, with no device or transaction data.
                var requestXml = RequestBuilder.BuildCredentialsRequest(request).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<GetClientVpnIdsReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("GetClientVpnIds: Cancelled, exiting.");
                return new GetClientVpnIdsReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("GetClientVpnIds: Exception: " + Environment.NewLine + e);
                return new GetClientVpnIdsReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("GetClientVpnIds: Finished.");
            }
        }

        /// <summary>
        /// if running kiosk software pinepad, and a connection to pinpad device is maintained at the accont by VPN IP,
        /// you can use this method to get a list of whatever IDs are attached at the merchant account
        /// Response XML Diagram:
        /// Any responses: <datablock><Device1>Device model: Device status: (Pinpad(s) responding)</Device1></datablock>
        /// </summary>
        public GetClientVpnPinPadsReply GetClientVpnPinPads(GetClientVpnPinPadsRequest request, CancellationToken cancellationToken)
        {
            // The server path uses "Pinpads" capitalization, unlike the C# method name.
            var url = ServiceUrl + "wsdevice.asmx/GetClientVPNPinpads";
            try
            {
                WriteLog("GetClientVpnPinPads: Starting.");

                var requestXml = RequestBuilder.BuildGetClientVpnPinPadsRequest(request).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<GetClientVpnPinPadsReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("GetClientVpnPinPads: Cancelled, exiting.");
                return new GetClientVpnPinPadsReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("GetClientVpnPinPads: Exception: " + Environment.NewLine + e);
                return new GetClientVpnPinPadsReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("GetClientVpnPinPads: Finished.");
            }
        }

        /// <summary>
        /// For command order based pinpads.
        /// </summary>
        public ProcessFormStartReply ProcessFormStart(formRequest formRequest, CancellationToken cancellationToken)
        {
            // This overload and the guid overload post to the same endpoint. Only the request body
            // differs.
            var url = ServiceUrl + "wsdevice.asmx/ProcessFormStart";
            try
            {
                WriteLog("ProcessFormStart: Starting.");

                var requestXml = RequestBuilder.BuildProcessFormStartRequest(formRequest).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<ProcessFormStartReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("ProcessFormStart: Cancelled, exiting.");
                return new ProcessFormStartReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("ProcessFormStart: Exception: " + Environment.NewLine + e);
                return new ProcessFormStartReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("ProcessFormStart: Finished.");
            }
        }

        /// <summary>
        /// For command order based pinpads.
        /// </summary>
        public ProcessFormStartReply ProcessFormStart(formRequestGUID formRequestGuid, CancellationToken cancellationToken)
        {
            // The guid overload of ProcessFormStart. Its log prefix is "ProcessFormStart(Guid)" so
            // the two overloads can be told apart in the log.
            var url = ServiceUrl + "wsdevice.asmx/ProcessFormStart";
            try
            {
                WriteLog("ProcessFormStart(Guid): Starting.");

                var requestXml = RequestBuilder.BuildProcessFormStartGuidRequest(formRequestGuid).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<ProcessFormStartReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("ProcessFormStart(Guid): Cancelled, exiting.");
                return new ProcessFormStartReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("ProcessFormStart(Guid): Exception: " + Environment.NewLine + e);
                return new ProcessFormStartReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("ProcessFormStart(Guid): Finished.");
            }
        }

        /// <summary>
        /// For command order based pinpads.
        /// </summary>
        public ProcessFormUpdateReply ProcessFormUpdate(formRequestGUID formRequestGuid, CancellationToken cancellationToken)
        {
            // Uses the same guid request builder as ProcessFormStart(formRequestGUID). Only the
            // endpoint path and reply type differ.
            var url = ServiceUrl + "wsdevice.asmx/ProcessFormUpdate";
            try
            {
                WriteLog("ProcessFormUpdate: Starting.");

                // The body is identical to the guid form start, so the endpoint alone decides
                // start or update.
                var requestXml = RequestBuilder.BuildProcessFormStartGuidRequest(formRequestGuid).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<ProcessFormUpdateReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("ProcessFormUpdate: Cancelled, exiting.");
                return new ProcessFormUpdateReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("ProcessFormUpdate: Exception: " + Environment.NewLine + e);
                return new ProcessFormUpdateReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("ProcessFormUpdate: Finished.");
            }
        }

        /// <summary>
        /// For command order based pinpads.
        /// </summary>
        public ProcessFormLineItemReply ProcessFormLineItem(formLineItemRequest formLineItemRequest, CancellationToken cancellationToken)
        {
            // Adds one line item to a form started with ProcessFormStart.
            var url = ServiceUrl + "wsdevice.asmx/ProcessFormLineItem";
            try
            {
                WriteLog("ProcessFormLineItem: Starting.");

                var requestXml = RequestBuilder.BuildProcessFormLineItemRequest(formLineItemRequest).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<ProcessFormLineItemReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("ProcessFormLineItem: Cancelled, exiting.");
                return new ProcessFormLineItemReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("ProcessFormLineItem: Exception: " + Environment.NewLine + e);
                return new ProcessFormLineItemReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("ProcessFormLineItem: Finished.");
            }
        }

        /// <summary>
        /// For command order based pinpads.
        /// </summary>
        public ProcessFormEndReply ProcessFormEnd(transReqGUID transRequestGuid, CancellationToken cancellationToken)
        {
            // ProcessFormEnd and GetFormReplies share the transReqGUID request body. Only the
            // endpoint and parser differ.
            var url = ServiceUrl + "wsdevice.asmx/ProcessFormEnd";
            try
            {
                WriteLog("ProcessFormEnd: Starting.");

                var requestXml = RequestBuilder.BuildTransRequestGuidRequest(transRequestGuid).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                return ResponseParser.Parse<ProcessFormEndReply>(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("ProcessFormEnd: Cancelled, exiting.");
                return new ProcessFormEndReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("ProcessFormEnd: Exception: " + Environment.NewLine + e);
                return new ProcessFormEndReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("ProcessFormEnd: Finished.");
            }
        }

        /// <summary>
        /// For command order based pinpads.
        /// </summary>
        public GetFormRepliesReply GetFormReplies(transReqGUID transRequestGuid, CancellationToken cancellationToken)
        {
            var url = ServiceUrl + "wsdevice.asmx/GetFormReplies";
            try
            {
                WriteLog("GetFormReplies: Starting.");

                var requestXml = RequestBuilder.BuildTransRequestGuidRequest(transRequestGuid).ToString(SaveOptions.DisableFormatting);

                var responseXml = Http.Post(url, requestXml, cancellationToken, "application/xml", "application/xml", WriteLog);

                // Uses a dedicated parser rather than the generic Parse<T> used everywhere else.
                // Parse failures still fall into the general catch.
                return ResponseParser.ParseFormReplies(responseXml);
            }
            catch (OperationCanceledException)
            {
                WriteLog("GetFormReplies: Cancelled, exiting.");
                return new GetFormRepliesReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cancelled"
                };
            }
            catch (Exception e)
            {
                WriteLog("GetFormReplies: Exception: " + Environment.NewLine + e);
                return new GetFormRepliesReply()
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Exception: " + e.Message
                };
            }
            finally
            {
                WriteLog("GetFormReplies: Finished.");
            }
        }
    }
}
