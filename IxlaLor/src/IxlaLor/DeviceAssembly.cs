/*
 * Reads a device catalogue from a config file, lists its device names, and after one device is
 * chosen loads that device's assembly and creates its type through reflection. The static
 * constructor opens the config and fills the name list before any member is used. Setting
 * SelectedDeviceName picks the device entry and rebuilds the ini file lists from it. Instance must
 * be read after that: it loads the assembly from the entry's folder and file on first use and
 * caches it. From then on only the same device name may be set again. The internal classes map the
 * section's device and iniFile elements.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using NorlaZa;
using System.Web;
using System.Diagnostics;

namespace IxlaLor
{
    /// <summary>
    /// Helper class to initiate a specific TaldeTo type assembly based on configuration settings.
    /// </summary>
    public static class DeviceAssembly
    {
        /// <summary>
        /// Set once by the static constructor, which throws rather than leave it null.
        /// </summary>
        private static DeviceAssemblySection _deviceAssemblySection;

        private static DeviceElement _deviceElement;

        /// <summary>
        /// Stays null until Instance is first read; once set, it also locks the device selection.
        /// </summary>
        private static Assembly _assembly;
        private static string _deviceAssemblyFilename = "TaldeToDeviceAssembly.config";

        private static Configuration _deviceConfig;

        /// <summary>
        /// Full path of the config file that was opened; it is also quoted in error messages.
        /// </summary>
        private static string _configLocation;

        private static List<string> _deviceNameList;

        private static List<string> _iniFileList;

        /// <summary>
        /// Built alongside IniFileList each time a device is selected.
        /// </summary>
        private static Dictionary<string, string> _iniFileListWithMenuNames;

        /// <summary>
        /// List the device names defined in the configuration file.
        /// </summary>
        public static List<string> DeviceNameList
        {
            get { return _deviceNameList; }
            private set { _deviceNameList = value; }
        }

        /// <summary>
        /// Get and set the selected device.
        /// </summary>
        public static string SelectedDeviceName
        {
            get
            {
                return _deviceElement?.Name;
            }

            set
            {
                // Re-selecting the loaded device does nothing; any other name throws, so Instance
                // keeps creating objects from the one assembly already loaded.
                if (_assembly is object)
                {
                    if (_deviceElement.Name.Equals(value))
                    {
                        return;
                    }
                    else
                    {
                        throw new InvalidOperationException("Assembly " + _assembly.FullName + " was already loaded.");
                    }
                }

                // The indexer returns null for a name that is not in the section, so an unknown
                // device name throws below. Until this setter runs, _deviceElement is null: the
                // getter answers null and Instance fails.
                _deviceElement = _deviceAssemblySection.Devices[value];
                if (_deviceElement is null)
                {
                    throw new ArgumentException("Device " + value + " not found in configuration file: " + _configLocation);
                }

                // The lists are replaced on each selection, so a different device may still be
                // chosen until Instance has loaded an assembly.
                IniFileList = new List<string>(_deviceElement.IniFiles.Count);
                IniFileListWithMenuNames = new Dictionary<string, string>(_deviceElement.IniFiles.Count);
                foreach (IniFileElement item in _deviceElement.IniFiles)
                {
                    IniFileList.Add(item.FileName);
                    string menuName = item.MenuName;
                    string fileName = item.FileName;
                    // A blank or whitespace menu name falls back to the file name, e.g. fileName
                    // "a.ini" with no menuName gives the key "a.ini".
                    if (string.IsNullOrWhiteSpace(menuName))
                    {
                        menuName = fileName;
                    }

                    // The first file wins for a repeated menu name; a later file with the same
                    // menu name still appears in IniFileList but not in this dictionary.
                    if (!IniFileListWithMenuNames.ContainsKey(menuName))
                    {
                        IniFileListWithMenuNames.Add(menuName, fileName);
                    }
                }
            }
        }

        public static List<string> IniFileList
        {
            get { return _iniFileList; }
            private set { _iniFileList = value; }
        }

        /// <summary>
        /// Collection of IniFile menu names: key = menu name value = .ini filename.
        /// </summary>
        public static Dictionary<string, string> IniFileListWithMenuNames
        {
            get { return _iniFileListWithMenuNames; }
            private set { _iniFileListWithMenuNames = value; }
        }

        /// <summary>
        /// Instanciate a new ITaldeToDevice object of the selected type.
        /// </summary>
        public static ITaldeToDevice Instance
        {
            get
            {
                if (_assembly is null) _assembly = GetAssembly();
                // Each read creates a new object; CreateInstance returns null when the assembly
                // has no type of that name, and the cast then yields null.
                return (ITaldeToDevice)_assembly.CreateInstance(_deviceElement.TypeName);
            }
        }

        private static Assembly GetAssembly()
        {
            // In the IIS worker process (w3wp) the web application's bin directory is the base,
            // otherwise the folder of this assembly's file; folder and file are joined with a
            // backslash, e.g. "Dev" and "Dev.dll" give "<base>\Dev\Dev.dll".
            string deviceFileFullName = Path.Combine((Process.GetCurrentProcess().ProcessName.StartsWith("w3wp", StringComparison.OrdinalIgnoreCase) ? HttpRuntime.BinDirectory : Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location))), _deviceElement.FolderName + @"\" + _deviceElement.AssemblyName);
            return Assembly.LoadFrom(deviceFileFullName);
        }

        static DeviceAssembly()
        {
            // A name containing ':' or '/' is used as the full location; a bare name is resolved
            // against the same base directory that GetAssembly uses.
            if (_deviceAssemblyFilename.Contains(':') || _deviceAssemblyFilename.Contains('/'))
                _configLocation = _deviceAssemblyFilename;
            else
                _configLocation = Path.Combine((Process.GetCurrentProcess().ProcessName.StartsWith("w3wp", StringComparison.InvariantCultureIgnoreCase) ? HttpRuntime.BinDirectory : Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location))), _deviceAssemblyFilename);

            var configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = _configLocation;
            // The mapped file is read as the executable's configuration, independent of the
            // application's own config file.
            _deviceConfig = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            // The cast yields null both when the section is missing and when it is of another
            // type; the exception thrown here reaches callers wrapped in a
            // TypeInitializationException on first use of the class.
            _deviceAssemblySection = _deviceConfig.GetSection("deviceAssemblySection") as DeviceAssemblySection;
            if (_deviceAssemblySection is null)
            {
                throw new ArgumentException("Cannot load configuration file: " + _configLocation);
            }

            // Names are listed in the order the devices appear in the file.
            _deviceNameList = new List<string>(_deviceAssemblySection.Devices.Count);
            foreach (DeviceElement item in _deviceAssemblySection.Devices)
            {
                _deviceNameList.Add(item.Name);
            }
        }
    }

    /// <summary>
    /// Configuration section class to hold device information.
    /// </summary>
    internal class DeviceAssemblySection : ConfigurationSection
    {
        [ConfigurationProperty("devices"), ConfigurationCollection(typeof(DeviceCollection), AddItemName = "device")]
        public DeviceCollection Devices
        {
            get
            {
                return (DeviceCollection)this["devices"];
            }
        }
    }

    internal class DeviceCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DeviceElement();
        }

        /// <summary>
        /// Devices are keyed by name, which is what the string indexer below looks up.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DeviceElement)element).Name;
        }

        public new DeviceElement this[string name]
        {
            get
            {
                return (DeviceElement)base.BaseGet(name);
            }
        }
    }

    internal class DeviceElement : ConfigurationElement
    {
        [ConfigurationProperty("name")]
        public string Name
        {
            get
            {
                return (string)this["name"];
            }
        }

        [ConfigurationProperty("folderName")]
        public string FolderName
        {
            get
            {
                return (string)this["folderName"];
            }
        }

        [ConfigurationProperty("assemblyName")]
        public string AssemblyName
        {
            get
            {
                return (string)this["assemblyName"];
            }
        }

        [ConfigurationProperty("typeName")]
        public string TypeName
        {
            get
            {
                return (string)this["typeName"];
            }
        }

        [ConfigurationProperty("iniFiles"), ConfigurationCollection(typeof(IniFileCollection), AddItemName = "iniFile")]
        public IniFileCollection IniFiles
        {
            get
            {
                return (IniFileCollection)this["iniFiles"];
            }
        }
    }

    internal class IniFileCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new IniFileElement();
        }

        /// <summary>
        /// Ini files are keyed by file name within a device.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((IniFileElement)element).FileName;
        }
    }

    internal class IniFileElement : ConfigurationElement
    {
        [ConfigurationProperty("fileName")]
        public string FileName
        {
            get
            {
                return (string)this["fileName"];
            }
        }

        [ConfigurationProperty("menuName")]
        public string MenuName
        {
            get
            {
                return (string)this["menuName"];
            }
        }
    }
}
