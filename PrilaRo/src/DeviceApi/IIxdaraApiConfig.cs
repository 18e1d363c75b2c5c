using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace PrilaRo.DeviceApi
{
    /// <summary>
    /// Settings that control how the device API cancels operations and recovers the connection.
    /// </summary>
    public interface IIxdaraApiConfig
    {
        /// <summary>
        /// The three cancel timeouts set how long to wait for the device to confirm a cancel during
        /// card entry, menu display and PIN entry.
        /// </summary>
        int AcceptCardCancelResponseTimeout { get; }
        int DisplayMenuCancelResponseTimeout { get; }
        int PinEntryCancelResponseTimeout { get; }
        bool IsAutomaticReconnect { get; }
        bool PreferForms { get; } // Determines whether we start using forms as soon as possible.
    }
}
