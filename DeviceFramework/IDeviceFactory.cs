using System.Reflection;
using DeviceFramework.CommonTypes;

namespace DeviceFramework
{
    /// <summary>
    /// Implemented by a device HAL: it names its assembly (where its INI file is looked for and
    /// whose name the log carries) and creates the device API for the loaded settings.
    /// </summary>
    public interface IDeviceFactory
    {
        Assembly GetAssembly();
        IDeviceApi CreateDeviceApi(IniConfig ini, CommConfig commConfig, Logger log);
    }
}
