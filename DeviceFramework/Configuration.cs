using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using DeviceFramework.CommonTypes;
using NorlaZa;

namespace DeviceFramework
{
    /// <summary>
    ///     Stores the framework and device communication configurations, contains methods to interact with the device.
    /// </summary>
    public class Configuration : IDisposable
    {
        #region Properties

        /// <summary>
        ///     Is the library running in debug mode.
        /// </summary>
        public bool IsDebug { get; private set; }

        /// <summary>
        ///     Default device language/culture, when unable to identify the device culture.
        /// </summary>
        public string DefaultLanguage { get; set; }

        /// <summary>
        ///     Device library logging object.
        /// </summary>
        public Logger Log { get; private set; }

        /// <summary>
        ///     INI configuration object, contains values from the INI file. It may contain an empty configuration <see cref="IniConfig.Empty" />, if loading configuration file failed.
        /// </summary>
        public IniConfig Ini { get; private set; }

        /// <summary>
        ///     Contains the communication configuration.
        /// </summary>
        public CommConfig CommConfig { get; private set; }

        /// <summary>
        ///     Contains the device transaction configuration.
        /// </summary>
        public TransConfig TransConfig { get; private set; }

        /// <summary>
        ///     Contains the device hardware configuration.
        /// </summary>
        public DeviceConfig DeviceConfig
        {
            get
            {
                return _deviceConfig;
            }
            set
            {
                _deviceConfig = value;
                // Rebuilds the processor settings from the current Ini and TransConfig each time a
                // device config is assigned. Assign it only after ConfigureBeforeConnection, so
                // that Ini holds the loaded file and TransConfig is not null. A null value throws
                // here, after the field has already been set.
                ProcessorConfig.InitializeProcessorConfig(Ini, TransConfig, DeviceConfig.DeviceProcessorName);
            }
        }

        /// <summary>
        ///     Contains the device booklets configurations.
        /// </summary>
        public ProcessorConfig ProcessorConfig { get; private set; }

        /// <summary>
        ///     Used for device hardware communication and hardware version detection.
        /// </summary>
        private IDeviceFactory DeviceFactory { get; set; }

        /// <summary>
        ///     Allows to communicate to the connected device.
        /// </summary>
        public IDeviceApi DeviceApi { get; private set; }

        #endregion

        #region Construction and disposing

        /// <summary>
        ///     Creates this object.
        /// </summary>
        public Configuration()
        {
            // Handle nothing
        }

        /// <summary>
        ///     Creates this object.
        /// </summary>
        /// <param name="deviceFactory">used for device hardware communication and hardware version detection.</param>
        public Configuration(IDeviceFactory deviceFactory)
        {
            // Load default communication values
            Ini = IniConfig.Empty;
            // Ini starts as IniConfig.Empty, so the other objects can be built before any file is
            // loaded. The factory is kept for finding the INI file and creating the device API
            // later.
            DeviceFactory = deviceFactory;

            // Configure debug log
            Log = Logger.Get(deviceFactory);

            // Configure defaults
            CommConfig = new CommConfig(Log);
            // TransConfig and the device API are not created here. They stay null until
            // ConfigureBeforeConnection runs.
            ProcessorConfig = new ProcessorConfig(Log);
        }

        /// <summary>
        ///     Releases all managed resources held by the member of this class.
        /// </summary>
        public void Dispose()
        {
            // Each part is released on its own and its failures are swallowed, so one failing
            // Dispose cannot stop the others from being released. The logger is released last, so
            // it stays available while the other parts are torn down.
            DeviceFactory = null;

            if (ProcessorConfig != null)
                ProcessorConfig = null;
            _deviceConfig = null;
            TransConfig = null;

            if (CommConfig != null)
            {
                try
                {
                    CommConfig.Dispose();
                }
                catch
                {
                }
                CommConfig = null;
            }

            if (DeviceApi != null)
            {
                try
                {
                    DeviceApi.Dispose();
                }
                catch
                {
                }
                DeviceApi = null;
            }

            Ini = null;

            if (Log != null)
            {
                try
                {
                    Log.Dispose();
                }
                catch
                {
                }
                Log = null;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Based on infomraiton received from the device controller, the method loads the device settings, creates device API and initializes processor.
        /// </summary>
        public void ConfigureBeforeConnection(DeviceConnectRequest req)
        {
            // Load INI configurations
            Ini = CreateIniConfig(req);

            // Update the log configuration with the newly loaded INI configuration
            Log.UpdateSettings(Ini);

            // Load local settings
            LoadLocalParameters();

            // Update communication configuration
            CommConfig.InitializeComm(Ini, req);

            // Update the transaction settings
            TransConfig = new TransConfig(Ini, Log);

            // Create device API
            DeviceApi = GetDeviceApi();
        }
        private DeviceConfig _deviceConfig;

        private void LoadLocalParameters()
        {
            // When the key is missing, debug mode is on by default.
            IsDebug = Ini.GetBoolean("Device", "IsDebug", true);

            DefaultLanguage = Ini.GetString("Device", "DefaultLanguage", "en");
            // The process-wide default locale changes only for a two-letter code that Locale
            // knows. Any other value is kept in DefaultLanguage but is not applied.
            if (DefaultLanguage.Length == 2 && Locale.Exists(DefaultLanguage))
                Locale.DefaultLocale = DefaultLanguage;
        }

        private IDeviceApi GetDeviceApi()
        {
            try
            {
                // Depends on CommConfig having been initialized from the loaded INI just before
                // this call.
                return DeviceFactory.CreateDeviceApi(Ini, CommConfig, Log);
            }
            catch (Exception x)
            {
                // The result code and device message of a library ErrorException are kept when it
                // is re-wrapped. Any other exception is reported as InternalFailure.
                var ersEx = x as ErrorException;
                if (ersEx != null)
                    throw new ErrorException("2", "Error", string.Format("Device API initialization failed, error: {0}", ersEx.Description),
                        ersEx.ResultCode, ersEx.DeviceMessage);
                throw new ErrorException("2", "Error", string.Format("Device API initialization failed, error: {0}", x.Message),
                    CommandStatusType.InternalFailure, null);
            }
        }

        /// <summary>
        /// A missing file is not an error: the library falls back to IniConfig.Empty and logs a
        /// warning. Only a failure while reading a file that was found throws.
        /// </summary>
        private IniConfig CreateIniConfig(DeviceConnectRequest req)
        {
            try
            {
                var iniFile = GetIniFullName(req.configfile, req.DLLclass, DeviceFactory);
                // Nothing was found under any candidate name or in any search folder.
                if (string.IsNullOrEmpty(iniFile))
                {
                    Log.Write("Configuration.CreateIniConfig: Unable to locate the library INI file.", Logger.RecordType.Warning);
                    return IniConfig.Empty;
                }

                Log.Write(string.Format("Configuration.CreateIniConfig: Loading INI file '{0}'.", iniFile), Logger.RecordType.Information);
                return new IniConfig(iniFile, Log);
            }
            catch (Exception x)
            {
                var ersEx = x as ErrorException;
                if (ersEx != null)
                    throw new ErrorException("2", "Error", string.Format("Failed to load INI file '{0}', error: {1}", req.configfile, ersEx.Description),
                        ersEx.ResultCode, ersEx.DeviceMessage);
                throw new ErrorException("2", "Error", string.Format("Failed to load INI file '{0}', error: {1}", req.configfile, x.Message),
                    CommandStatusType.InternalFailure, null);
            }
        }
        #endregion

        #region INI file handling

        /// <summary>
        /// Tries names in this order: the requested INI name, the DLL class name, the device
        /// factory assembly name, and then this framework assembly name. A name equal to one
        /// already tried is skipped. Returns the first full path found, or null.
        /// </summary>
        public static string GetIniFullName(string iniName, string dllClassName, IDeviceFactory deviceFactory)
        {
            // Check the passed INI name
            string foundIni;
            // A blank name is not searched and moves on to the next candidate.
            if (!string.IsNullOrWhiteSpace(iniName) && (foundIni = FindIniUsingNameVariations(iniName, deviceFactory)) != null)
                return foundIni;

            // Check for the dll class file
            if (!string.IsNullOrWhiteSpace(dllClassName) && dllClassName != iniName)
                if ((foundIni = FindIniUsingNameVariations(dllClassName, deviceFactory)) != null)
                    return foundIni;

            // Check for default device file, if the dll class is not the assembly
            var asmFieName = deviceFactory.GetAssembly().GetName().Name;
            if (asmFieName != iniName && asmFieName != dllClassName)
                if ((foundIni = FindIniUsingNameVariations(asmFieName, deviceFactory)) != null)
                    return foundIni;

            // Finally, check the default host framework librarsy file
            var basicAsmFieName = Assembly.GetExecutingAssembly().GetName().Name;
            // Returns null when the framework assembly name is the same as a name already tried.
            return basicAsmFieName != iniName && basicAsmFieName != dllClassName && basicAsmFieName != asmFieName
                ? FindIniUsingNameVariations(basicAsmFieName, deviceFactory)
                : null;
        }

        /// <summary>
        /// Tries each spelling variation only when it differs from the one before. For example, "
        /// My Dev " is tried as given, then "My Dev", "My Dev.ini", "MyDev" and "MyDev.ini".
        /// </summary>
        private static string FindIniUsingNameVariations(string iniName, IDeviceFactory deviceFactory)
        {
            // Check the passed iniName directly
            string fileName = FindIniInDifferentPaths(iniName, deviceFactory);
            if (fileName != null) return fileName;
            var originalIniName = iniName;

            // Trim spaces
            iniName = iniName.Trim();
            
            if (iniName != originalIniName && (fileName = FindIniInDifferentPaths(iniName, deviceFactory)) != null)
                return fileName;

            // The extension check is done on the trimmed name and is not case-sensitive, so
            // "X.INI" does not get a second ".ini" added.
            var hasIniExtension = iniName.EndsWith(".ini", StringComparison.OrdinalIgnoreCase);
            if (!hasIniExtension && (fileName = FindIniInDifferentPaths(iniName + ".ini", deviceFactory)) != null)
                return fileName;

            // Try removing all spaces from the passed string - some versions add an unintended space
            originalIniName = iniName;
            iniName = iniName.Replace(" ", "");
            if (iniName != originalIniName && (fileName = FindIniInDifferentPaths(iniName, deviceFactory)) != null)
                return fileName;
            
            // After spaces are removed, ".ini" is only added when the trimmed name had no
            // extension.
            return !hasIniExtension ? FindIniInDifferentPaths(iniName + ".ini", deviceFactory) : null;
        }

        private static string FindIniInDifferentPaths(string iniName, IDeviceFactory deviceFactory)
        {
            var fileInfo = new FileInfo(iniName);
            // Only the file name part is used, so any folder in iniName is dropped. Each search
            // folder below is combined with that bare name.
            fileInfo = new FileInfo(Path.Combine(GetCurrentDirectory(), fileInfo.Name));
            if (fileInfo.Exists)
                return fileInfo.FullName;


            // Also, try looking in base dir
            string altPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileInfo.Name);
            if (File.Exists(altPath))
                return altPath;


            // Check the ini near the dll file
            var dllLocation = deviceFactory.GetAssembly().Location;
            var dllLocationFi = new FileInfo(dllLocation);
            var dllDir = dllLocationFi.DirectoryName;
            if (dllDir != null)
            {
                altPath = Path.Combine(dllDir, fileInfo.Name);
                if (File.Exists(altPath))
                    return altPath;
            }


            dllLocation = Assembly.GetExecutingAssembly().Location;
            var assemblyFolder = new FileInfo(dllLocation).DirectoryName;
            if (assemblyFolder != null)
            {
                altPath = Path.Combine(assemblyFolder, fileInfo.Name);
                if (File.Exists(altPath))
                    return altPath;
            }

            return null;
        }

        private static string GetCurrentDirectory()
        {
            // Under IIS (a w3wp worker process) the working directory is not the application
            // folder, so the web bin folder is searched instead.
            return Process.GetCurrentProcess().ProcessName.StartsWith("w3wp", StringComparison.OrdinalIgnoreCase)
                ? HttpRuntime.BinDirectory
                : Directory.GetCurrentDirectory();
        }

        #endregion
    }
}
