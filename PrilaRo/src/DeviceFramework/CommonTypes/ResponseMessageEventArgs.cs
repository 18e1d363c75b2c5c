/*
 * Carries a single response object of any type to event handlers, fixed at construction.
 */
using System;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    public class ResponseMessageEventArgs : EventArgs
    {
        public object ResponseMessage { get; private set; }

        public ResponseMessageEventArgs(object responseMessage)
        {
            ResponseMessage = responseMessage;
        }
    }
}
