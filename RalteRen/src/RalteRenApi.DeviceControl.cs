using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.RegularExpressions;
using DeviceFramework;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using NorlaZa;

namespace RalteRen
{
    /// <summary>
    /// Wraps communication with devices that support the Ingenico Lane Unattended Protocol Plus. 
    /// </summary>
    public partial class RalteRenApi : DeviceBase, IDisposable
    {
        private readonly BlockingCollection<MessageTemplate> _formEntryResponseQueue = new BlockingCollection<MessageTemplate>();

        private RalteRenConfig RalteRenConfig { get; set; }

        #region Constructor/Destructor

        /// <summary>
        /// Constructor that nitializes the processing objects
        /// </summary>
        public RalteRenApi(Configuration config, List<MessageTemplate> messageTemplates, IDeviceProtocolParser deviceProtocolParser, ICommandProtocol commandProtocol, ICommandQueue commandQueue, Logger log) : base(config, messageTemplates, deviceProtocolParser, commandProtocol, commandQueue, log)
        {
            RalteRenConfig = new RalteRenConfig();
            UnsolicitedMessage += OnUnsolicitedMessage;

            // Ingenico devices are not configurable for this and communicate a global value in the ASC configuration
            config.TransConfig.ChipReadAttemptsBeforeFallback = 3;

            // Set the cashback preset amounts to the 2.0 value if the framework value is unchanged by the client application
            if (config.TransConfig.CashbackPresetAmounts.SequenceEqual(config.TransConfig.DefaultCashbackAmounts))
                config.TransConfig.CashbackPresetAmounts = new[] { 20, 40, 80, 100, 0 };
        }

        /// <summary>
        /// Constructor that nitializes the processing objects
        /// </summary>
        public RalteRenApi(IDeviceComm comm, List<MessageTemplate> messageTemplates, IDeviceProtocolParser deviceProtocolParser, ICommandProtocol commandProtocol, ICommandQueue commandQueue, Logger log) : base(comm, messageTemplates, deviceProtocolParser, commandProtocol, commandQueue, log)
        {
            RalteRenConfig = new RalteRenConfig();
            UnsolicitedMessage += OnUnsolicitedMessage;
            // Only this constructor subscribes to connection errors; Dispose checks Comm for null
            // before unsubscribing.
            Comm.ConnectionError += OnConnectionError;
        }

        #endregion Constructor/Destructor

        /// <summary>
        /// Initialize settings and information from the device.
        /// </summary>
        /// <returns>Result of executing the flow.</returns>
        public override InitDeviceResponse InitDevice()
        {
            var execTime = new ExecutionTime();
            try
            {
                Log.WriteTrace($"RalteRenApi.InitDeviceSequence: Starting.");

                // Clearing the screen and going offline first leaves the terminal idle before any
                // other command is sent during startup.
                var result = SoftReset(SoftResetType.ClearLineItem);
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = new ResultType { Code = result.Code, Message = $"Failed to clear the device screen. {result.Message}" } };

                var offlineResponse = GoOffline();
                result = offlineResponse.Result;
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = new ResultType { Code = offlineResponse.Result.Code, Message = $"Failed to initiate the device offline mode. {offlineResponse.Result.Message}" } };

                // Startup waits here until no card is left inserted from an earlier session.
                result = WaitForCardRemovedStatus(true, Config.TransConfig.CardRemovalStatusCheckInterval);
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = new ResultType { Code = result.Code, Message = $"Failed to check if the card is inserted. {result.Message}" } };

                var unitDataResponse = GetUnitData();
                result = unitDataResponse.Result;
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = new ResultType { Code = unitDataResponse.Result.Code, Message = $"Failed to obtain the device data. {unitDataResponse.Result.Message}" } };
                // The device reports "ALERT" in place of the serial number after a tamper event;
                // initialization stops here so a disabled terminal is never reported as ready.
                if (unitDataResponse.ManufacturingSerialNumber == "ALERT")
                    return new InitDeviceResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = "The device tamper alert has been triggered, the device is disabled." } };

                var deviceInfo = RalteRenConfig.GetDeviceCapabilities(unitDataResponse.Device);
                var deviceSystem = deviceInfo.SystemType;
                if (deviceSystem == DeviceSystemType.Unknown)
                    return new InitDeviceResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = $"The device model '{unitDataResponse.Device}' is not supported or recognized." } };

                HealthStatsResponse healthStatsResponse = null;
                // Health stats are only requested on this system type; on others null is passed on
                // to the device dependent settings.
                if (deviceSystem == DeviceSystemType.Rba)
                {
                    healthStatsResponse = GetHealthStats();
                    result = healthStatsResponse.Result;
                    if (result.IsNotCompleted)
                        return new InitDeviceResponse { Result = new ResultType { Code = healthStatsResponse.Result.Code, Message = $"Failed to obtain the device health stats. {healthStatsResponse.Result.Message}" } };
                }

                // Get configuration settings for settings that are still device specific
                RalteRenConfig.ConfigureDeviceDependentSettings(unitDataResponse, healthStatsResponse, deviceInfo);

                var deviceMsrPreferredCardType = deviceInfo.DefaultMsrPreferredCardType;
                // A preferred card type from the ini file always wins; the device default is only
                // applied when none was configured and the device has one.
                if (!Config.TransConfig.MsrPreferredCardTypeSetInIni && deviceMsrPreferredCardType != TransConfig.PreferredCardType.None)
                    Config.TransConfig.MsrPreferredCardType = deviceMsrPreferredCardType;

                // Get the device serial number
                if (deviceSystem == DeviceSystemType.Upp)
                {
                    var ksnResponse = GetVariable("259");
                    result = ksnResponse.Result;
                    if (result.IsNotCompleted)
                        return new InitDeviceResponse { Result = ksnResponse.Result };

                    // On this system type the unit serial number from the unit data is replaced by
                    // the value of variable 259.
                    unitDataResponse.UnitSerialNumber = ksnResponse.Value;
                }

                // These parameters are read in one call because SaveDeviceConfig and the startup
                // form check below both depend on them; 0091_0001 and 0014_0004 are required, the
                // rest are optional.
                var configResponse = ConfigurationRead(new ConfigParameter("0091", "0001", null), new ConfigParameter("0014", "0001", null), new ConfigParameter("0014", "0002", null), new ConfigParameter("0014", "0003", null), new ConfigParameter("0014", "0004", null), new ConfigParameter("0030", "0001", null));
                result = configResponse.Result;
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = new ResultType { Code = configResponse.Result.Code, Message = $"Failed to obtain the device configuration parameters. {configResponse.Result.Message}" } };

                // The device counts as configured when any group 14 parameter read above holds a
                // non-empty value; all empty means it was never set up.
                var deviceIsConfigured = configResponse.ConfigParams.Where(p => p.Group == 14).Any(param => param.Value != string.Empty);

                // Save the device configuration settings that we need for encryption type but not part of the base framework yet
                result = SaveDeviceConfig(configResponse.ConfigParams);
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = result };

                // Warn if we determined an unknown encryption type
                var encryption = RalteRenConfig.EncryptionType;
                if (encryption == EncryptionType.Unknown)
                    Log.Write($"RalteRenApi.InitDeviceSequence: Warning: The device is encrypted with an unknown encryption type '{encryption}'. See the configuration parameter 0091_0001.", Logger.RecordType.Warning);

                // Confirm keys exist if the device expects keys to be there
                var ksnListResponse = GetVariable("810");
                result = ksnListResponse.Result;
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = new ResultType { Code = ksnListResponse.Result.Code, Message = $"Failed to obtain the device KSN data. {ksnListResponse.Result.Message}" } };

                var ksnList = GetKsnList(ksnListResponse.Value);
                // A device with no keys is only accepted when encryption is off; with encryption
                // on, or of an unknown type, an empty key list fails the initialization.
                if (ksnList.Count == 0 && encryption != EncryptionType.NoEncryption)
                    return new InitDeviceResponse { Result = new ResultType { Code = CommandStatusType.Rejected, Message = "The device encryption is enabled, but the device does not have any encryption keys injected." } };

                // Update the device time to match the system time
                if (Config.CommConfig.SyncTimeOnConnect)
                    SetDeviceTime();

                // Warn if we determined an unknown encryption type
                if (encryption == EncryptionType.Unknown)
                    Log.Write($"RalteRenApi.InitDeviceSequence: Warning: The device is encrypted with an unknown encryption type '{encryption}'. See the configuration parameter 0091_0001.", Logger.RecordType.Warning);

                // Display the welcome form
                var formInfo = Locale.Default();

                Log.Write($"DisplayForm: {formInfo.FormWelcome}; {formInfo.Welcome.Replace("\n", "\\n")}");
                var displayFormResponse = DisplayForm(formInfo.FormWelcome, false, true, formInfo, new FormElement(FormElementType.Text, "PROMPTLINE1", formInfo.Welcome));

                result = displayFormResponse.Result;
                if (result.IsNotCompleted)
                    return new InitDeviceResponse { Result = new ResultType { Code = result.Code, Message = $"Failed to display the startup form. {result.Message}" } };

                // The unit data is stored only after every check above has passed, so a failed
                // initialization keeps the previous values.
                RalteRenConfig.UnitData = unitDataResponse;
                var deviceConfig = new DeviceConfig(Config != null ? Config.Ini : IniConfig.Empty)
                {
                    DeviceMake = unitDataResponse.Manufacture,
                    DeviceFirmwareVersion = GetFirmwareShortVersionNumber(unitDataResponse.ApplicationVersion),
                    DeviceModel = unitDataResponse.Device,
                    DeviceSerialNumber = unitDataResponse.UnitSerialNumber,
                    DeviceKernelVersion = unitDataResponse.EmvDcKernelType,
                    DeviceFirmwareFullVersion = unitDataResponse.ApplicationVersion,
                    DeviceOsVersion = unitDataResponse.OsVersion,
                    DeviceProcessorName = RalteRenConfig.ProcessorSchemaName,
                    IsDeviceEncrypted = encryption != EncryptionType.NoEncryption,
                    DeviceEncryptionType = encryption,
                    IsDeviceConfigured = deviceIsConfigured,
                    IsMsrReaderPresent = true,
                    IsIccReaderPresent = true,
                    IsPinPadPresent = true,
                    SupportedFirmware = new[] { "6.81", "7.82" },
                    IsDeviceSupportSignature = RalteRenConfig.IsDeviceSupportSignature,
                    PreferForms = true,
                    UseFirstLineForSingleLineMsg = false,
                    DeviceCanPrint = RalteRenConfig.DeviceCanPrint
                };

                // A missing 0030_0001 parameter leaves the startup form unchanged; it is only
                // written when it differs, ignoring case, from the form wanted.
                var startupForm = configResponse.ConfigParams.Where(param => param.Group == 30 && param.Index == 1).Select(param => param.Value).FirstOrDefault();
                if (startupForm != null)
                {
                    // With SkipStartupForm the welcome form becomes the startup form, otherwise
                    // the locale startup form is used.
                    if (deviceConfig.SkipStartupForm)
                    {
                        if (!startupForm.Equals(formInfo.FormWelcome, StringComparison.OrdinalIgnoreCase))
                        {
                            var setStartupFormResponse = ConfigurationWrite(new ConfigParameter("0030", "0001", formInfo.FormWelcome));
                            if (setStartupFormResponse.IsNotCompleted)
                                return new InitDeviceResponse { Result = new ResultType { Code = setStartupFormResponse.Code, Message = $"Failed to set the startup form. {setStartupFormResponse.Message}" } };
                        }
                    }
                    else
                    {
                        if (!startupForm.Equals(formInfo.FormStartup, StringComparison.OrdinalIgnoreCase))
                        {
                            var setStartupFormResponse = ConfigurationWrite(new ConfigParameter("0030", "0001", formInfo.FormStartup));
                            if (setStartupFormResponse.IsNotCompleted)
                                return new InitDeviceResponse { Result = new ResultType { Code = setStartupFormResponse.Code, Message = $"Failed to set the startup form. {setStartupFormResponse.Message}" } };
                        }
                    }
                }

                deviceConfig.UpdateKernelVersionMappings("Visa,0700:070000;Mastercard,0881:088100;Mastercard,0873:087300;Amex,0608:2047205060800;Discover,0311:8445570311;JCB,0300:030000;UnionPay,0406:040600;Interac,0200:8440500200");

                // A contactless kernel version is only recorded for a brand whose version string
                // is not blank.
                if (!string.IsNullOrWhiteSpace(unitDataResponse.ClessVisaPaywaveKernelType)) deviceConfig.DeviceCtlsVersions[Brand.Visa] = unitDataResponse.ClessVisaPaywaveKernelType;
                if (!string.IsNullOrWhiteSpace(unitDataResponse.ClessPaypassV3KernelType)) deviceConfig.DeviceCtlsVersions[Brand.Mastercard] = unitDataResponse.ClessPaypassV3KernelType;
                if (!string.IsNullOrWhiteSpace(unitDataResponse.ClessDpasKernelType)) deviceConfig.DeviceCtlsVersions[Brand.Discover] = unitDataResponse.ClessDpasKernelType;
                if (!string.IsNullOrWhiteSpace(unitDataResponse.ClessExpresspayV3KernelType)) deviceConfig.DeviceCtlsVersions[Brand.Amex] = unitDataResponse.ClessExpresspayV3KernelType;
                if (!string.IsNullOrWhiteSpace(unitDataResponse.ClessJspeedyKernelType)) deviceConfig.DeviceCtlsVersions[Brand.JCB] = unitDataResponse.ClessJspeedyKernelType;
                if (!string.IsNullOrWhiteSpace(unitDataResponse.ClessUpiKernelType)) deviceConfig.DeviceCtlsVersions[Brand.UnionPay] = unitDataResponse.ClessUpiKernelType;
                if (!string.IsNullOrWhiteSpace(unitDataResponse.ClessInteracKernelType)) deviceConfig.DeviceCtlsVersions[Brand.Interac] = unitDataResponse.ClessInteracKernelType;

                return new InitDeviceResponse { Result = ResultType.Completed, DeviceConfig = deviceConfig };
            }
            finally
            {
                // The transaction context is reset on every exit, whether initialization
                // succeeded, returned an error or threw.
                Log.WriteTrace("RalteRenApi.InitDeviceSequence: TransactionContext.Reset.");
                lock (TransactionContextLock)
                {
                    TransactionContext.Reset();
                }

                Log.WriteTrace("RalteRenApi.InitDeviceSequence: " + execTime.Elapsed(), Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.InitDeviceSequence: Finished.");
            }
        }

        #region Public Methods

        /// <summary>
        /// Destructor
        /// </summary>
        ~RalteRenApi()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposses the class
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposses the class
        /// </summary>
        public void Dispose(bool disposing)
        {
            // The handlers are removed before base.Dispose so no event reaches a disposed object;
            // this runs both from Dispose and from the finalizer.
            UnsolicitedMessage -= OnUnsolicitedMessage;

            // Unsubscribe from the connection error event
            if (Comm != null)
                Comm.ConnectionError -= OnConnectionError;

            base.Dispose();

            // Finalization is only suppressed on an explicit Dispose, not when called from the
            // finalizer.
            if (disposing)
                GC.SuppressFinalize(this);
        }

        #endregion Public Methods

        #region Private Methods

        private void OnConnectionError(object sender, ConnectionErrorEventArgs args)
        {
            // Releasing every waiting event lets pending commands return instead of blocking when
            // the connection is lost.
            SetAllAwaitableEvents(); // Stop waiting for responses if the device stopped responding
        }

        /// <summary>
        /// Saves the device configuration to this object and updates the framework configuration where needed
        /// </summary>
        private ResultType SaveDeviceConfig(List<ConfigParameter> configParams)
        {
            // Extract the encryption configuration setting and toggle for encryption on or off
            var encryptionConfig = string.Empty;
            if (!GetConfigParamValue(configParams, 91, 1, out encryptionConfig))
                return new ResultType { Code = CommandStatusType.InvalidResponse, Message = "Failed to obtain the device encryption parameter." };

            // Only "11", "2" and "0" are recognized; any other value, including an empty one,
            // gives EncryptionUnknown and startup continues with a warning.
            switch (encryptionConfig)
            {
                case "11":
                    RalteRenConfig.EncryptionType = EncryptionType.IngenicoOnGuard;
                    break;
                case "2":
                    RalteRenConfig.EncryptionType = EncryptionType.IngenicoOnGuard;
                    break;
                case "0":
                    RalteRenConfig.EncryptionType = EncryptionType.NoEncryption;
                    break;
                default:
                    RalteRenConfig.EncryptionType = EncryptionType.Unknown;
                    break;
            }

            // Update the processor name that we just obtained
            var processorName = string.Empty;
            if (!GetConfigParamValue(configParams, 14, 4, out processorName))
                return new ResultType { Code = CommandStatusType.InvalidResponse, Message = "Failed to obtain the processor name user parameter." };

            RalteRenConfig.ProcessorSchemaName = processorName;

            // Verify if the terminal is configured with tip entry is enabled
            var tipValues = string.Empty;
            if (GetConfigParamValue(configParams, 14, 1, out tipValues))
            {
                // The device tip values replace the framework values only while the client
                // application has left them at the defaults, so a value set by the client is never
                // overwritten.
                if (Config.TransConfig.TipPercentages != null && Config.TransConfig.TipPercentages.SequenceEqual(TransConfig.DefaultTipPercentages))
                    Config.TransConfig.TipPercentages = ParseTipValues(tipValues);
            }

            // Verify if the terminal is configured with CTLS MSD enabled
            if (GetConfigParamValue(configParams, 14, 2, out var paramValue))
                Config.ProcessorConfig.CvmByAidCtlsMsd = RalteRenConfig.ParseContactlessMsdLimits(paramValue);

            // Update terminal type setting
            if (GetConfigParamValue(configParams, 14, 3, out var posEntryCapability))
                Config.TransConfig.TerminalType = posEntryCapability;

            return ResultType.Completed;
        }

        /// <summary>
        /// Parse  the tip values for the tip prompt forms
        /// Parameters to be in format %10|15|20~Other or +5|8%~Other
        /// </summary>
        private static int[] ParseTipValues(string tipConfig)
        {
            var defaultTipValues = TransConfig.DefaultTipPercentages;
            if (string.IsNullOrWhiteSpace(tipConfig))
                return defaultTipValues;

            var tipPercentages = new List<int>();
            // Only the text before the first "~" is used, split on "|"; a leading "%" or "+" is
            // dropped first. Example: "%10|15|20~Other" gives 10, 15, 20, then a trailing 0 is
            // appended, so the result is {10, 15, 20, 0}.
            var tipValues = tipConfig.TrimStart('%', '+').Split(new[] { "~" }, StringSplitOptions.RemoveEmptyEntries)[0].Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var item in tipValues)
            {
                // Any non-numeric entry discards the whole setting and falls back to the framework
                // defaults rather than returning a partial list.
                if (!int.TryParse(item, out var tipInt))
                    return defaultTipValues;

                tipPercentages.Add(tipInt);
            }

            tipPercentages.Add(0);

            // The parsed list is returned only when the default list is non-empty; with an empty
            // default the defaults are returned unchanged.
            return defaultTipValues.Length != 0 ? tipPercentages.ToArray() : defaultTipValues;
        }

        private static List<Parameter> GetKsnList(string ksnData)
        {
            var listItems = new List<Parameter>();
            if (string.IsNullOrWhiteSpace(ksnData))
                return listItems;

            // Each non-empty line is a "name=value" pair; a line without "=" gives a parameter
            // with a null value, and a blank input gives an empty list.
            var ksnItems = ksnData.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in ksnItems)
            {
                var keyValuePair = item.Split('=');
                listItems.Add(new Parameter(keyValuePair[0], keyValuePair.Length > 1 ? keyValuePair[1] : null));
            }

            return listItems;
        }

        /// <summary>
        /// Set the date and time on the device to now.
        /// </summary>
        private void SetDeviceTime()
        {
            var now = DateTime.Now;
            // The date is set before the time, and the time is only set when the date succeeded;
            // either failure is only logged and does not stop startup.
            var setDateResult = SetVariable("202", now.ToString("MMddyy")); // MMddyy
            if (setDateResult.IsCompleted)
            {
                var setTimeResult = SetVariable("201", now.ToString("HHmmss")); // HHmmss
                if (setTimeResult.IsNotCompleted)
                    Log.Write($"RalteRen.InitDeviceSequence: Warning: Failed to set the device time. {setTimeResult.Message}", Logger.RecordType.Warning);
            }
            else
                Log.Write($"RalteRen.InitDeviceSequence: Warning: Failed to set the device date. {setDateResult.Message}", Logger.RecordType.Warning);
        }

        /// <summary>
        /// Truncate the software version returned by the device, removing the build number component
        /// </summary>
        private static string GetFirmwareShortVersionNumber(string fullVersionNumber)
        {
            if (string.IsNullOrEmpty(fullVersionNumber))
                return fullVersionNumber;

            // Strip any build number from the firmware version number, example "02.44.02.3020" becomes "02.44.02"
            var index = fullVersionNumber.IndexOf('.');
            if (index == -1)
                return fullVersionNumber;

            // The cut falls at the second dot, so "02.44.02.3020" gives "02.44", and a version
            // with a single dot is returned whole.
            index = fullVersionNumber.IndexOf('.', index + 1);
            return index != -1 ? fullVersionNumber.Substring(0, index) : fullVersionNumber;
        }

        private static bool GetConfigParamValue(List<ConfigParameter> configParams, int group, int index, out string value)
        {
            // The first parameter with a matching group and index wins; returns false with a null
            // value when none matches.
            var param = configParams.FirstOrDefault(parameter => parameter.Group == group && parameter.Index == index);
            if (param == null)
            {
                value = null;
                return false;
            }

            value = param.Value;
            return true;
        }

        #region IDeviceCommunication methods

        /// <summary>
        /// Commands the device to perform a hardware reboot or a low-level hardware reset
        /// </summary>
        /// <returns>ResultType.Completed if successful, else an error condition ResultType.</returns>
        public override ResultType Reboot()
        {
            return RebootTerminal();
        }

        /// <summary>
        /// Commands the device to gracefully restart.
        /// </summary>
        /// <returns>ResultType.Completed if successful, else an error condition ResultType.</returns>
        public override ResultType Restart()
        {
            return RebootTerminal();
        }

        /// <summary>
        /// Send raw data to the device and return the raw response
        /// </summary>
        /// <returns>ResultType.Completed if successful, else an error condition ResultType.</returns>
        public override PassthroughResponse Passthrough(byte[] commandData, bool waitForResponse, bool isResponseOptional, int optionalResponseDelay)
        {
            return PassthroughCommand(commandData, waitForResponse, isResponseOptional, optionalResponseDelay);
        }

        /// <summary>
        /// Upload a file to the device.
        /// </summary>
        /// <param name="fileName">The path and name of the destination file on the device.</param>
        /// <param name="fileContent">The content to write to the device or null to use the content of the file system.</param>
        /// <param name="parameters">The value of this parameter depends on the capabilities supported by the device.</param>
        /// <param name="progressCallback">A callback supporting progress. The first parameter is the file number out the files to be uploaded and the second parameter is the current percentage as an integer between 0-100.</param>
        /// <returns>ResultType.Completed if successful, else an error condition ResultType.</returns>
        public override ResultType UploadFile(string fileName, byte[] fileContent = null, object parameters = null, Action<int, int> progressCallback = null)
        {
            // Only a boxed bool is honored as the overwrite flag; anything else, including null,
            // means no overwrite.
            var overwriteExisting = parameters as bool? ?? false;
            return FileWrite(fileName, overwriteExisting, RalteRenConfig.DelayBetweenUploadPackets, fileContent, progressCallback);
        }

        /// <summary>
        /// Sound a tone at the time of the call
        /// </summary>
        public override ResultType SoundTone(ToneType tone, int interval = 0, int repetitions = 1)
        {
            // Both tones use the same frequency; only an approval gets the short click, every
            // other tone type gets the long error tone, and interval and repetitions are not used.
            return tone == ToneType.Approval
                ? BeepMessage(ToneFrequency.ErrorTone3800Hz, ToneDuration.Click150Ms)
                : BeepMessage(ToneFrequency.ErrorTone3800Hz, ToneDuration.Error500Ms);
        }

        #endregion
        #endregion


        #region IDeviceDisplay

        /// <summary>
        /// Clear the device screen
        /// </summary>
        /// <returns>ResultType.Completed if successful, else an error condition ResultType.</returns>
        public override ResultType ClearScreen()
        {
            return SoftReset(SoftResetType.ClearLineItem);
        }

        /// <summary>
        /// Form sessions are not supported by this device.
        /// </summary>
        /// <returns>Always null.</returns>
        public override ResponseSession CreateFormSession(Action<DeviceFormReply> deviceFormReplyCallback)
        {
            return null;
        }

        /// <summary>
        /// Display a form using only text.
        /// </summary>
        /// <param name="formName">A form to display, a code >= 1 and <= 99, or >= 9000. The IDs 1-8 are reserved system forms or a custom forms in the device file system betweeen 300-600.</param>
        /// <param name="responseType">The controls to add to the top of the form and the means to respond to user input.</param>
        /// <param name="properties">Words of text to delineate between forms, or to display in the top, middle, or bottom of the forms control set.</param>
        /// <returns>ResultType.Completed if successful and the third &quot;GetFormResponse&quot; of the sequence, else an error condition ResultType and Reason.</returns>
        public override FormEventData DisplayForm(string formName, FormResponseType responseType, params FormProperty[] properties)
        {
            // Copy the parent signature method to convert to the inherited style
            var elements = properties.Select(formProperty => new FormElement(GetElementTypeById(formProperty.OfType), formProperty.ControlId, formProperty.Value)).ToArray();
            // A wait for input is only requested when a response type other than None is given.
            var response = DisplayForm(formName, responseType != FormResponseType.None, true, Locale.Default(), elements);

            // Ingenico forms do not return the responses of individual controls
            var buttonStates = response.ButtonsStates;
            if (buttonStates == null || buttonStates.Length == 0)
                return new FormEventData { Result = response.Result };

            // Only the first button state is reported; a null or empty list returns just the
            // result.
            var theResponse = buttonStates[0];
            return new FormEventData
            {
                Result = response.Result,
                ControlType = string.Empty,
                ControlId = theResponse.Id,
                ControlData = theResponse.Value as string,
                FormName = string.Empty
            };
        }

        /// <summary>
        /// Display a form using only text, wait for a signature, and return when the form is completed.
        /// </summary>
        /// <param name="formName">A form to display, a code >= 1 and <= 99, or >= 9000. The IDs 1-8 are reserved system forms or a custom forms in the device file system betweeen 300-600.</param>
        /// <param name="properties">Words of text to delineate between forms, or to display in the top, middle, or bottom of the forms control set.</param>
        /// <returns>ResultType.Completed and a SignatureData if successful and the user signed the device, DialogControl.ResponseType.Cancel if user canceled out of the screen.</returns>
        public override EntryResponse FormUpdatePropertiesCaptureSignature(string formName, params FormProperty[] properties)
        {
            const string defaultSignatureForm = "165";

            // Extract the signature form name or ID from the form properties parameter
            var signatureFormName = properties.Where(prop => prop.Value != null).Select(prop => prop.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(signatureFormName))
                signatureFormName = defaultSignatureForm; // Select the signature form to use

            // On Ingenico device there is 1 form that captures signature and 1 form that only captures fullname
            var signatureResponse = GetSignature(formName, signatureFormName);
            // Only a cancel is passed back; any other outcome is reported as Completed with
            // whatever data was captured.
            if (signatureResponse.Result.IsCancelled)
                return new EntryResponse { Result = signatureResponse.Result };

            return new EntryResponse { Result = ResultType.Completed, Data = signatureResponse.Data };
        }

        /// <summary>
        /// Update form elements without reloading the form.
        /// </summary>
        /// <param name="properties">Words of text to delineate between screens, or to display in the top, middle, or bottom of the screens control set.</param>
        /// <returns>The Result of the operation and the &quot;GetFormResponse&quot; of the sequence.</returns>
        public override EntryResponse UpdateFormProperties(params FormProperty[] properties)
        {
            var formElements = properties.Select(formProperty => new FormElement(GetElementTypeById(formProperty.OfType), formProperty.ControlId, formProperty.Value)).ToArray();
            var result = UpdateFormElement(formElements);

            return new EntryResponse { Result = result };
        }

        /// <summary>
        /// Display a list on the device by writing each item to a display variable.
        /// </summary>
        /// <param name="isClearList">True to clear the current list, False to append to the existing list.</param>
        /// <param name="listItems">List Items to display</param>
        /// <returns>The Result of the operation.</returns>
        public override EntryResponse AddFormListItems(bool isClearList, params FormListItem[] listItems)
        {
            if (isClearList)
            {
                var result = SoftReset(SoftResetType.ClearLineItem);
                if (result.IsNotCompleted)
                    return new EntryResponse { Result = result };
            }

            for (int i = 0; i < listItems.Length; i++)
            {
                var item = listItems[i];
                // Item i is written to display variable 111 + i, so the first item goes to 111,
                // the second to 112, and so on; the first failure stops the list with the earlier
                // items already written.
                var result = SetVariable((111 + i).ToString(), item.Text);
                if (result.IsNotCompleted)
                    return new EntryResponse { Result = new ResultType { Code = result.Code, Message = result.IsCancelled ? result.Message : $"Set the display text. {result.Message}" } };
            }

            return new EntryResponse { Result = ResultType.Completed };
        }
        #endregion IDeviceDisplay
    }
}
