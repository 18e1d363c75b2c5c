using System;
using System.Collections.Generic;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Raw link to a device: discovery, connection control, sending data and raising data and
    /// status events.
    /// </summary>
    public interface IDeviceComm
    {
        /// <summary>
        /// Lists the communication channels available for connecting to a device.
        /// </summary>
        List<CommunicationChannel> DiscoverCommunicationChannels();

        /// <summary>
        /// Connect to device
        /// </summary>
        /// <returns>Error status</returns>
        ConnectionResult Connect();

        /// <summary>
        /// Disconnect from device
        /// </summary>
        /// <returns>Error status</returns>
        ConnectionResult Disconnect();

        /// <summary>
        /// Reconnects to device
        /// </summary>
        /// <returns></returns>
        ConnectionResult Reconnect();

        /// <summary>
        /// Discards pending data on the link.
        /// </summary>
        void Flush();

        /// <summary>
        /// Sends data to device
        /// </summary>
        /// <param name="data">Data to send</param>
        /// <param name="isImmediateResponse">Function to evalyate data received from device</param>
        /// <returns>Error status</returns>
        void SendData(object data, Func<object, bool> isImmediateResponse = null);

        /// <summary>
        /// Clears from received data that data
        /// </summary>
        /// <param name="dataToClear">Data to clear</param>
        /// <returns></returns>
        int ClearReceivedData(object dataToClear);
        
        CommunicationChannel Channel { get; }

        string ConnectionStatus { get; }

        bool IsConnected { get; }

        /// <summary>
        /// Timeout used when reading data from the device.
        /// </summary>
        int DataReadTimeout { get; }

        event DataReceivedEventHandler DataReceived;

        event ConnectionStatusEventHandler ConnectionStatusChanged;

        event ConnectionErrorEventHandler ConnectionError;

        event DataReceivedProgressEventHandler DataReceivedProgress;
    }
}
