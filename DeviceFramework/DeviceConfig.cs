/*
 * Holds a device's identity, capabilities and receipt-signature settings, filled either from the
 * "Device" section of an IniConfig or, with the parameterless constructor, left at the field
 * defaults. The ini constructor passes fallbacks that match those field defaults, so both paths
 * agree when a key gives no value. Kernel version mappings are parsed from one ini string of
 * semicolon-separated "brand,sent:kernel" entries. GetRequestKernelVersion later uses these
 * mappings to translate a device kernel version per brand. SupportedFirmware appends on every
 * assignment instead of replacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.CommonTypes;

namespace DeviceFramework
{
    public class DeviceConfig
    {
        /// <summary>
        /// Capability flags start true, so a config built without an ini assumes every reader, the
        /// pin pad and signature support are present until told otherwise.
        /// </summary>
        private bool _isMsrReaderPresent = true;
        private bool _isIccReaderPresent = true;
        private bool _isPinPadPresent = true;
        private bool _isDeviceSupportSignature = true;
        private bool _isInvalidPinRequiresCardEntry = true;


        /// <summary>
        /// Stays null until SupportedFirmware is first assigned, and must be assigned before
        /// IsDeviceFirmwareSupported is read.
        /// </summary>
        private string[] _supportedFirmware;
        private string _deviceProcessorName;
        private int _receiptSignaturePenSize = 4;
        private int _receiptSignatureWidth = 380;
        private string _receiptSignatureImageFormat = "BMP";

        private Dictionary<Brand, string> _deviceCtlsVersions = new Dictionary<Brand, string>();
        /// <summary>
        /// Read-only and exposed without a setter, so UpdateKernelVersionMappings refills this same
        /// list in place.
        /// </summary>
        private readonly List<Tuple<Brand, string, string>> _kernelVersionsMapping = new List<Tuple<Brand, string, string>>();

        #region DeviceConfigProperties

        private IniConfig Ini { get; set; }

        public string DeviceMake { get; set; }

        public string DeviceFirmwareVersion { get; set; }

        public string DeviceModel { get; set; }

        public string DeviceSerialNumber { get; set; }

        public string DeviceKernelVersion { get; set; }

        public string DeviceFirmwareFullVersion { get; set; }

        public string DeviceOsVersion { get; set; }

        public Dictionary<Brand, string> DeviceCtlsVersions
        {
            get
            {
                return _deviceCtlsVersions;
            }
            set
            {
                _deviceCtlsVersions = value;
            }
        }

        public string DeviceProcessorName
        {
            get { return _deviceProcessorName; }
            set
            {
                // Blank or whitespace values are ignored and the previous name is kept, so the
                // field stays null until a non-blank name arrives.
                if (!string.IsNullOrWhiteSpace(value)) _deviceProcessorName = value;
            }
        }

        public bool IsDeviceEncrypted { get; set; }

        public EncryptionType DeviceEncryptionType { get; set; }

        public bool IsMsrReaderPresent
        {
            get
            {
                return _isMsrReaderPresent;
            }
            set
            {
                _isMsrReaderPresent = value;
            }
        }

        public bool IsIccReaderPresent
        {
            get
            {
                return _isIccReaderPresent;
            }
            set
            {
                _isIccReaderPresent = value;
            }
        }

        public bool IsPinPadPresent
        {
            get
            {
                return _isPinPadPresent;
            }
            set
            {
                _isPinPadPresent = value;
            }
        }

        public bool IsInvalidPinRequiresCardEntry
        {
            get
            {
                return _isInvalidPinRequiresCardEntry;
            }
            set
            {
                _isInvalidPinRequiresCardEntry = value;
            }
        }

        public string[] SupportedFirmware 
        {
            get
            {
                return _supportedFirmware;
            }
            set
            {
                // Assignments accumulate: setting {"1.0"} and then {"2.0"} leaves {"1.0","2.0"},
                // and duplicates are kept.
                _supportedFirmware = _supportedFirmware != null ? _supportedFirmware.Concat(value).ToArray() : value;
            }
        }

        public List<Tuple<Brand, string, string>> KernelVersionsMapping
        { 
            get
            {
                return _kernelVersionsMapping;
            }
        }

        public bool IsDeviceSupportSignature
        {
            get
            {
                return _isDeviceSupportSignature;
            }
            set
            {
                _isDeviceSupportSignature = value;
            }
        }

        public bool IsDeviceConfigured { get; set; }

        #endregion

        public DeviceConfig(IniConfig ini)
        {
            Ini = ini;
            // This is the first assignment in this constructor, so the appending setter starts
            // from null and simply takes the comma-split list.
            SupportedFirmware = Ini.GetStringArray("Device", "SupportedFirmware", new string[0], ',').ToArray();
            // A null fallback makes UpdateKernelVersionMappings return early, leaving the mapping
            // list empty.
            UpdateKernelVersionMappings(Ini.GetString("Device", "KernelVersionsMapping", null));
            DeviceProcessorName = Ini.GetString("Device", "Processor", "FirstData");
            PreferForms = Ini.GetBoolean("Device", "PreferForms", true);
            DisableEmvEntry = Ini.GetBoolean("Device", "DisableEmvEntry", false);
            EnablePassthrough = Ini.GetBoolean("Device", "EnablePassthrough", false);
            UseFirstLineForSingleLineMsg = Ini.GetBoolean("Device", "UseFirstLineForSingleLineMsg", true);
            IsInvalidPinRequiresCardEntry = Ini.GetBoolean("Device", "InvalidPinRequiresCardEntry", true);
            IsDeviceConfigured = Ini.GetBoolean("Device", "IsDeviceConfigured", false);
            IsDeviceSupportSignature = Ini.GetBoolean("Device", "IsDeviceSupportSignature", true);
            ReceiptSignaturePenSize = Ini.GetInt("Device", "ReceiptSignaturePenSize", 4);
            ReceiptSignatureWidth = Ini.GetInt("Device", "ReceiptSignatureWidth", 380);
            ReceiptSignatureImageFormat = Ini.GetString("Device", "ReceiptSignatureImageFormat", "BMP");
            SkipStartupForm = Ini.GetBoolean("Device", "IsSkipStartupForm", false);
        }

        public DeviceConfig()
        {

        }

        /// <summary>
        /// A blank string leaves existing mappings untouched. Any other string clears the list and
        /// rebuilds it from its semicolon-separated entries, each trimmed and handed to
        /// AddBrandMapping, which drops malformed entries without error.
        /// </summary>
        public void UpdateKernelVersionMappings(string mappings)
        {
            if (string.IsNullOrWhiteSpace(mappings)) return;

            KernelVersionsMapping.Clear();

            foreach (var mapping in mappings.Split(';'))
            {
                AddBrandMapping(mapping.Trim());
            }
        }

        /// <summary>
        /// Returns the third item of the first mapping whose brand matches and whose second item
        /// equals the version exactly, with case-sensitive comparison. If none matches, the device
        /// version comes back unchanged. Example: the mapping (B, "1.2", "1.3") turns B with "1.2"
        /// into "1.3".
        /// </summary>
        public string GetRequestKernelVersion(Brand brand, string deviceKernelVersion)
        {
            foreach (var kernelMapping in KernelVersionsMapping)
            {
                if (kernelMapping.Item1 == brand && kernelMapping.Item2 == deviceKernelVersion)
                    return kernelMapping.Item3;
            }

            return deviceKernelVersion;
        }

        /// <summary>
        /// Expects "brand,sent:kernel". For example, "X, 2.0 : 2.1" resolves brand "X" through
        /// TransConfig.GetBrandByName and stores sent "2.0" with kernel "2.1". An entry without
        /// exactly one comma, or whose second part lacks exactly one colon, is skipped.
        /// </summary>
        private void AddBrandMapping(string brandMapping)
        {
            var brandKernelMapping = brandMapping.Split(',');
            if (brandKernelMapping.Length != 2) return;
            var brand = TransConfig.GetBrandByName(brandKernelMapping[0].Trim());
            var kernelMapping = brandKernelMapping[1].Split(':');
            if (kernelMapping.Length != 2) return;
            var sentKernelVersion = kernelMapping[0].Trim();
            var kernelVersion = kernelMapping[1].Trim();

            KernelVersionsMapping.Add(new Tuple<Brand, string, string>(brand, sentKernelVersion, kernelVersion));
        }


        /// <summary>
        /// True when the exact firmware version is listed, or when the list holds the wildcard "*",
        /// which accepts any version.
        /// </summary>
        public bool IsDeviceFirmwareSupported => SupportedFirmware.Contains(DeviceFirmwareVersion) || SupportedFirmware.Contains("*");

        public bool PreferForms { get; set; }

        public bool DisableEmvEntry { get; set; }

        public bool EnablePassthrough { get; set; }

        public bool UseFirstLineForSingleLineMsg { get; set; }

        public bool DeviceCanPrint { get; set; }

        public int ReceiptSignaturePenSize 
        {
            get
            {
                return _receiptSignaturePenSize;
            }
            set
            {
                _receiptSignaturePenSize = value;
            }
        }

        public int ReceiptSignatureWidth
        {
            get
            {
                return _receiptSignatureWidth;
            }
            set
            {
                _receiptSignatureWidth = value;
            }
        }

        public string ReceiptSignatureImageFormat
        {
            get
            {
                return _receiptSignatureImageFormat;
            }
            set
            {
                _receiptSignatureImageFormat = value;
            }
        }

        public bool SkipStartupForm { get; set; }
    }
}
