using DeviceFramework.Data;
using NorlaZa;
using System;
using System.Text;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Exception class carrying TaldeTo reply information.
    /// </summary>
    public sealed class ErrorException : Exception
    {
        /// <summary>
        /// Uses for the Xml file to store error exception details without causing the deserialization to fail.
        /// </summary>
        #region Used for the Xml file Only
        public CommandStatusType ResultCode { get; set; }
        public string DeviceMessage { get; set; }
        public string Description {
            // Reads from the exception's Data dictionary, so the value set by the constructor is
            // the source; a missing key gives an empty string, while a stored null description
            // gives null.
            get { return this.Data.Contains("description") ? (string)this.Data["description"] : String.Empty; }
        }
        #endregion

        /// <summary>
        /// Initializes the custom ErrorException with TaldeTo reply information.
        /// </summary>
        /// <param name="responseCode">TaldeTo specific response code.</param>
        /// <param name="response">TaldeTo specific response name and request type name.</param>
        /// <param name="description">TaldeTo specific long description message.</param>
        /// <param name="resultCode">Selected response code.</param>
        /// <param name="deviceMessage">Device specific response message.</param>
        /// <param name="approved">Transaction approval code</param>
        public ErrorException(string responseCode, string response, string description, CommandStatusType resultCode, string deviceMessage, string approved = "")
        {
            // ResultCode and DeviceMessage are kept as properties, while the processor fields go
            // into Data so that ToString and the reply conversions can test for their presence by
            // key.
            this.ResultCode = resultCode;
            this.DeviceMessage = deviceMessage;
            Data["responseCode"] = responseCode;
            Data["response"] = response;
            Data["description"] = description;

            // The approved key is added only when a value other than the empty default is passed,
            // so ToString omits it and the transaction reply falls back to an empty string. A null
            // argument is not empty and is stored.
            if (approved != String.Empty) { Data["approved"] = approved; }
        }

        /// <summary>
        /// Used to format the custom ErrorException as a string.
        /// </summary>
        /// <returns>Formatted ErrorException string</returns>
        #region Used for the Xml file Only
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Code: '{0}'", ResultCode);
            if (!String.IsNullOrEmpty(Description)) { sb.AppendFormat(", Message: '{0}'", Description); }
            // The null branch can never be taken because IsNullOrEmpty has already excluded null;
            // the message is passed through Linearize before it goes into the single-line text.
            if (!String.IsNullOrEmpty(DeviceMessage)) { sb.AppendFormat(", DeviceMessage: '{0}'", DeviceMessage == null ? "null" : DeviceMessage.Linearize()); }
            if (Data.Contains("responseCode")) { sb.AppendFormat(", responsecode: '{0}'", Data["responseCode"]); }
            if (Data.Contains("response")) { sb.AppendFormat(", response: '{0}'", Data["response"]); }
            // The description can appear twice in the output, once as Message and again here,
            // because both read the same Data entry.
            if (Data.Contains("description")) { sb.AppendFormat(", description: '{0}'", Data["description"]); }
            if (Data.Contains("approved")) { sb.AppendFormat(", approved: '{0}'", Data["approved"]); }
            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Mapping to convert ErrorException to an exectuable TaldeTo Connect reply.
        /// </summary>
        #region Mapping to TaldeTo connect command/request completion
        public static explicit operator DeviceConnectReply(ErrorException instance)
        {
            // These casts read the three keys with the indexer and no Contains check. The
            // constructor always sets them, so an instance built here always has them; a key
            // removed from Data afterwards yields null in the reply.
            return new DeviceConnectReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"]
            };
        }
        #endregion

        /// <summary>
        /// Mapping to convert ErrorException to an executable TaldeTo Transaction reply.
        /// </summary>
        #region Mapping to TaldeTo transaction command/request completion
        public static explicit operator DeviceTransactionReply(ErrorException instance)
        {
            // Only the transaction reply carries the approval code, and it is the only one that
            // checks for the key first, because the constructor may leave it out.
            return new DeviceTransactionReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
                approved = instance.Data.Contains("approved") ? (string)instance.Data["approved"] : String.Empty
            };
        }
        #endregion

        /// <summary>
        /// Mapping to convert ErrorException to an executable TaldeTo Disconnect reply.
        /// </summary>
        #region Mapping to TaldeTo disconnect command/request completion
        public static explicit operator DeviceDisconnectReply(ErrorException instance)
        {
            return new DeviceDisconnectReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"]
            };
        }
        #endregion

        /// <summary>
        /// Mapping to convert ErrorException to an executable TaldeTo Reset reply.
        /// </summary>
        #region Mapping to TaldeTo reset command/request completion
        public static explicit operator DeviceResetReply(ErrorException instance)
        {
            return new DeviceResetReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"]
            };
        }
        #endregion

        /// <summary>
        /// Mapping to convert ErrorException to an executable TaldeTo  Reboot reply.
        /// </summary>
        #region Mapping to TaldeTo reboot command/request completion
        public static explicit operator DeviceRebootReply(ErrorException instance)
        {
            return new DeviceRebootReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"]
            };
        }
        #endregion

        /// <summary>
        /// Mapping for converting ErrorException to an executable TaldeTo Capabilities reply.
        /// </summary>
        #region Mapping to TaldeTo capabilities command/request completion
        public static explicit operator DeviceCapabilitiesReply(ErrorException instance)
        {
            return new DeviceCapabilitiesReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"]
            };
        }
        #endregion

        /// <summary>
        /// Mapping for converting an ErrorException to an executable TaldeTo Pass Through reply.
        /// </summary>
        #region Mapping to TaldeTo pass through command/request completion
        public static explicit operator DevicePassThroughReply(ErrorException instance)
        {
            return new DevicePassThroughReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"]
            };
        }
        #endregion

        /// <summary>
        /// Mapping for converting an ErrorException to a TaldeTo Transaction Cancel reply.
        /// </summary>
        #region Mapping for TaldeTo transaction cancel command/request completion
        public static explicit operator DeviceTransactionCancelReply(ErrorException instance)
        {
            return new DeviceTransactionCancelReply()
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"]
            };
        }
        #endregion
    }
}
