#region Initial directives

using System;
using System.Linq;

#endregion


namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Provides info about a response message event.
    /// </summary>
    public class ResponseMessageEventArgs: EventArgs
    {
        #region Properties

        /// <summary>
        /// Gets the response message data.
        /// </summary>
        public object ResponseMessage { get; private set; }

        #endregion



        #region Constructors

        /// <summary>
        /// Creates a new instance of the ResponseMessageEventArgs class.
        /// </summary>
        /// <param name="responseMessage">The received response message from the device.</param>
        public ResponseMessageEventArgs(object responseMessage)
        {
            this.ResponseMessage = responseMessage;
        }

        #endregion
    }

    

    /// <summary>
    /// Provides info about incoming data event.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        #region Properties

        /// <summary>
        /// Gets the received data.
        /// </summary>
        public object ReceivedData { get; private set; }

        /// <summary>
        /// Gets the received data timestamp.
        /// </summary>
        public DateTime TimeStamp { get; private set; }
        #endregion



        #region Constructors

        /// <summary>
        /// Creates a new instance of the DataReceivedEventArgs class.
        /// </summary>
        /// <param name="receivedData">The incoming data.</param>
        public DataReceivedEventArgs(object receivedData)
        {
            // TimeStamp is taken from DateTime.Now when the args object is built, so it is local
            // time (Kind Local) and marks construction, not the moment the bytes reached the port.
            // Create the args as soon as data arrives; comparing or storing these stamps across
            // time zones or daylight-saving changes needs conversion to UTC.
            this.TimeStamp   = DateTime.Now;
            // The payload is stored as given; null is accepted, and the private setter keeps it
            // fixed for every event subscriber.
            this.ReceivedData = receivedData;
        }
        #endregion
    }
}
