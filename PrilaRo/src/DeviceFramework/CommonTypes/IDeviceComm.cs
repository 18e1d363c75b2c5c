using System;
using System.Collections.Generic;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    // Defines how we interact with external transport channels (logical to device)

    /// <summary>
    /// Communications with the device
    /// </summary>
    public interface IDeviceComm
    {
        /// <summary>
        /// Lists the channels available for connecting; Channel holds the one currently in use.
        /// </summary>
        List<CommunicationChannel> DiscoverCommunicationChannels();

        CommunicationChannel Channel { get; }

        ConnectionResult Connect();

        ConnectionResult Disconnect();

        ConnectionResult Reconnect();

        /// <summary>
        /// Current connection status
        /// </summary>
        string ConnectionStatus { get; }

        bool IsConnected { get; }

        /// <summary>
        /// Throws out the current data held in the communications buffer
        /// </summary>
        /// <param name="waitForSilence">If true, waits for silence before returning.</param>
        void Flush(bool waitForSilence, bool resetComm = false);

        /// <summary>
        /// The optional isImmediateResponse callback lets the sender treat incoming data as an
        /// immediate reply.
        /// </summary>
        void SendData(object data, Func<object, bool> isImmediateResponse = null);

        /// <summary>
        /// Returns an int count for the data that was cleared.
        /// </summary>
        int ClearReceivedData(object dataToClear);

        /// <summary>
        /// Read timeout for incoming data.
        /// </summary>
        int DataReadTimeout { get; }

        event DataReceivedEventHandler DataReceived;

        event ConnectionStatusEventHandler ConnectionStatusChanged;

        event ConnectionErrorEventHandler ConnectionError;

        event DataReceivedProgressEventHandler DataReceivedProgress;
    }
}
