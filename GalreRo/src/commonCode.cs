using System;
using NorlaZa;

namespace GalreRo
{
    /// <summary>
    /// Logging shared by every component, and the end of a transaction: the result screens, the
    /// signature when one is wanted, and the delivery of the reply to the host.
    /// </summary>
    public class commonCode
    {
        private FenviLin.SharedUnits shared;
        private msgBase mbase { get { return shared.mbase; } }
        private obbebex915DLLBase dll { get { return shared.dll; } }
        private transaction trans { get { return shared.transact; } }
        private signatureHandler sH { get { return shared.sH; } }
        private msgGlobals mglobals { get { return shared.mglobals; } }

        public void setupParms(FenviLin.SharedUnits s)
        {
            shared = s;
        }

        /// <summary>
        /// Sent to the host's status callback, which shows it only in debug mode.
        /// </summary>
        internal void Log(string message)
        {
            mbase.obbebex915AppShowDataCallback(message);
        }

        internal void LogHeader(string header)
        {
            mbase.obbebex915AppShowDataCallback(header);
        }

        /// <summary>
        /// Shows the approved or declined screen for the gateway reply, captures and uploads the
        /// signature of an approved sale when the configuration or the card (C33) asks for one,
        /// and hands the reply to the host. An error result without an approval shows its text.
        /// </summary>
        internal void doEndOfTransaction(InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, DeviceTransactionReply reply,
            obbebex915DLLBase.obbebex915ErrorType result, string message, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback)
        {
            if (statusCallback == null)
                statusCallback = msg => { };

            if (reply.approved == "Y" || reply.approved == "B")
            {
                dll.obbebex915DisplayApproved();

                bool signatureWanted = cfg.cfg_signature != null && (cfg.cfg_signature == "1" || cfg.cfg_signature.ToLower() == "yes") || mglobals.SignatureFlag == "1";
                if (signatureWanted)
                {
                    statusCallback("Signature");
                    reply.signaturestatus = Converters.FromEnumToString(SignatureStatus.Needed);
                    int gateid;
                    int.TryParse(reply.gateid, out gateid);
                    if (trans.AcquireSignature() == obbebex915DLLBase.obbebex915ErrorType.SUCCESS
                        && sH.UtilitySendSignature(mbase.transURL, req.username, req.password, req.siteid, gateid, mbase.UsePreconfigProxy, mbase.Proxy) == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
                        reply.signaturestatus = Converters.FromEnumToString(SignatureStatus.Captured);
                }
                else
                    reply.signaturestatus = Converters.FromEnumToString(SignatureStatus.NotNeeded);
            }
            else if (result != obbebex915DLLBase.obbebex915ErrorType.SUCCESS && !String.IsNullOrEmpty(message))
                dll.obbebex915DisplayErrorText(message);
            else
                dll.obbebex915DisplayDeclined();

            Log("End of transaction: " + reply.response + " " + reply.description);
            statusCallback("Transaction complete");
            mbase.obbebex915AppTransactionReplyCallback(reply);
        }
    }
}
