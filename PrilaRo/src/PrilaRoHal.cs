using System.Reflection;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using FenviLin;
using PrilaRo.DeviceApi;

namespace PrilaRo
{
    /// <summary>
    /// The Ixdara device under HalBase: HalBase runs the transactions, PrilaRoApi drives the
    /// terminal through the device framework.
    /// </summary>
    public class PrilaRoHal : HalBase
    {
        public PrilaRoHal()
        {
        }


        /// <summary>
        /// The API over the link the settings chose, with the bisync settings of that link.
        /// </summary>
        public override IDeviceApi CreateDeviceApi(IniConfig ini, CommConfig commConfig, Logger log)
        {
            return new PrilaRoApi(Config, new IxdaraApiConfig(ini), new BisyncConfig(Config), log);
        }


        public override Assembly GetAssembly()
        {
            return Assembly.GetExecutingAssembly();
        }


        /// <summary>
        /// The API's settings, from the INI's [Device] section.
        /// </summary>
        private class IxdaraApiConfig : IIxdaraApiConfig
        {
            public IxdaraApiConfig(IniConfig ini)
            {
                AcceptCardCancelResponseTimeout = ini.GetInt("Device", "AcceptCardCancelResponseTimeout", 3000);
                DisplayMenuCancelResponseTimeout = ini.GetInt("Device", "DisplayMenuCancelResponseTimeout", 3000);
                PinEntryCancelResponseTimeout = ini.GetInt("Device", "PinEntryCancelResponseTimeout", 3000);
                IsAutomaticReconnect = ini.GetBoolean("Device", "AutomaticReconnect", true);
                PreferForms = ini.GetBoolean("Device", "PreferForms", true);
            }

            public int AcceptCardCancelResponseTimeout { get; }
            public int DisplayMenuCancelResponseTimeout { get; }
            public int PinEntryCancelResponseTimeout { get; }
            public bool IsAutomaticReconnect { get; }
            public bool PreferForms { get; }
        }
    }
}
