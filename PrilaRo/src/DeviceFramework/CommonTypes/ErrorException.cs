/*
 * Defines an exception that carries a device result code and device text, and keeps the reply
 * fields responseCode, response, description and an optional approved in Exception.Data. ToString
 * reads them back for a one-line summary. The explicit operators copy the same three main entries
 * into each NorlaZa reply type, and only the transaction reply also takes approved.
 */
using System;
using System.Linq;
using System.Text;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    public sealed class ErrorException : Exception
    {
        public CommandStatusType ResultCode { get; set; }
        public string DeviceMessage { get; set; }

        /// <summary>
        /// Returns "" only when the key is absent; a null description passed to the constructor
        /// comes back as null.
        /// </summary>
        public string Description
        {
            get
            {
                if (Data.Contains("description") == false)
                    return "";
                return (string)Data["description"];
            }
        }

        public ErrorException(
            string responseCode,
            string response, 
            string description,
            CommandStatusType resultCode,
            string deviceMessage,
            string approved = "")
        {
            ResultCode = resultCode;
            DeviceMessage = deviceMessage;
            Data["responseCode"] = responseCode;
            Data["response"] = response;
            Data["description"] = description;
            // Only the empty string is skipped here, so any other value, null included, is stored
            // and later reported.
            if (approved != "")
                Data["approved"] = approved;
        }

        /// <summary>
        /// Builds one line such as "Code: 'X', Message: 'Timeout', ..., description: 'Timeout'"; a
        /// set description shows twice, once from Description and once from Data.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Code: '{0}'", ResultCode);
            if (string.IsNullOrEmpty(Description) == false)
                sb.AppendFormat(", Message: '{0}'", Description);
            if (string.IsNullOrEmpty(DeviceMessage) == false)
                sb.AppendFormat(", DeviceMessage: '{0}'", DeviceMessage?.Replace("\n", @"\n") ?? "null");
            if (Data.Contains("responseCode"))
                sb.AppendFormat(", responsecode: '{0}'", Data["responseCode"]);
            if (Data.Contains("response"))
                sb.AppendFormat(", response: '{0}'", Data["response"]);
            if (Data.Contains("description"))
                sb.AppendFormat(", description: '{0}'", Data["description"]);
            if (Data.Contains("approved"))
                sb.AppendFormat(", approved: '{0}'", Data["approved"]);
            return sb.ToString();
        }

        // Converting to TaldeTo replies
        public static explicit operator NorlaZa.DeviceConnectReply(ErrorException instance)
        {
            // The three keys are always set by the constructor, so these casts read strings that
            // were stored there.
            return new NorlaZa.DeviceConnectReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
            };
        }

        public static explicit operator NorlaZa.DeviceTransactionReply(ErrorException instance)
        {
            return new NorlaZa.DeviceTransactionReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
                approved = instance.Data.Contains("approved") ? (string)instance.Data["approved"] : "",
            };
        }

        /// <summary>
        /// The remaining operators build the same three fields for the disconnect, reset, reboot,
        /// capabilities, pass-through and cancel replies.
        /// </summary>
        public static explicit operator NorlaZa.DeviceDisconnectReply(ErrorException instance)
        {
            return new NorlaZa.DeviceDisconnectReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
            };
        }

        public static explicit operator NorlaZa.DeviceResetReply(ErrorException instance)
        {
            return new NorlaZa.DeviceResetReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
            };
        }

        public static explicit operator NorlaZa.DeviceRebootReply(ErrorException instance)
        {
            return new NorlaZa.DeviceRebootReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
            };
        }

        public static explicit operator NorlaZa.DeviceCapabilitiesReply(ErrorException instance)
        {
            return new NorlaZa.DeviceCapabilitiesReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
            };
        }

        public static explicit operator NorlaZa.DevicePassThroughReply(ErrorException instance)
        {
            return new NorlaZa.DevicePassThroughReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
            };
        }

        public static explicit operator NorlaZa.DeviceTransactionCancelReply(ErrorException instance)
        {
            return new NorlaZa.DeviceTransactionCancelReply
            {
                responsecode = (string)instance.Data["responseCode"],
                response = (string)instance.Data["response"],
                description = (string)instance.Data["description"],
            };
        }
    }
}
