/*
 * Declares everything a host can ask of a device plug-in: URL setup and initialisation, connect
 * and disconnect, sales, deferred amounts, pass-through commands, capabilities, cancel,
 * configuration and file downloads, reset and reboot, and forms. Methods returning void report
 * their results through the Action arguments they receive. The other methods return a reply object
 * directly. DeviceDataLists carries lists that start empty, so a host can fill them without
 * creating them first.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace NorlaZa
{
    /// <summary>
    /// The contract between the host (ObteVex.Hardware) and a device plug-in, which IxlaLor.DeviceAssembly
    /// creates from the type named in TaldeToDeviceAssembly.config.
    /// </summary>
    public interface ITaldeToDevice : IDisposable
    {
        /// <summary>
        /// The optional parameter values are compiled into each caller, so changing a default here
        /// only takes effect once callers are rebuilt.
        /// </summary>
        void DeviceUpdateURLs(bool debug, string statsURL, string transURL, bool usePreconfiguredWebProxy = false, IWebProxy webProxy = null);
        void DeviceInitialize(string statsURL, string transURL, DeviceDataLists dataLists, Action<string> logCallback, bool usePreconfiguredWebProxy = false, IWebProxy webProxy = null);
        DeviceConnectReply DeviceConnect(DeviceConnectRequest req);
        DeviceDisconnectReply DeviceDisconnect();
        /// <summary>
        /// The three overloads differ only in their last delegate. A lambda taking one string
        /// selects the iiasCallback form, and a lambda taking no arguments selects the BIN lookup
        /// form. A bare null in that last position matches both overloads and fails to compile as
        /// ambiguous.
        /// </summary>
        void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback);
        void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback);
        void DeviceProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback);
        void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback);
        void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback);
        void DeviceProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback, Action<string> statusCallback, Func<Dictionary<string, string>> iiasBINLookupCallback);
        void DeviceSetDeferredAmount(DeviceDeferredAmountRequest deferredAmount);
        /// <summary>
        /// Returns a reply directly and also takes responseCallback, so results can come back both
        /// ways.
        /// </summary>
        DevicePassThroughReply DevicePassThrough(string command, Action<string> responseCallback);
        DeviceCapabilitiesReply DeviceGetCapabilities();
        DeviceTransactionCancelReply DeviceTransactionCancel();
        void DeviceConfigure(string xml, Action<DeviceDataReply> responseCallback, Action<string> statusCallback);
        void DeviceDownload(byte[] data, Action<DeviceDataReply> responseCallback, Action<string> statusCallback);
        DeviceResetReply Reset();
        DeviceRebootReply Reboot();
        /// <summary>
        /// This is the only form method that takes a callback, and it is typed to the base class.
        /// Both DeviceFormReply and DeviceFormLineItemReply can therefore arrive through it, and
        /// the receiver must check the type.
        /// </summary>
        void DeviceProcessFormStart(DeviceFormRequest formRequest, Action<DeviceFormReplyBase> formCallback);
        void DeviceProcessFormUpdate(DeviceFormRequest formRequest);
        void DeviceProcessFormLineItem(DeviceFormLineItemRequest formLineItemRequest);
        void DeviceProcessFormEnd();
    }

    /// <summary>
    /// The AID and brand lists a host reads from the device INI and hands to the plug-in.
    /// </summary>
    public class DeviceDataLists
    {
        public List<string> DebitAID { get; set; }
        public List<string> DualAID { get; set; }
        public Dictionary<string, string> RIDsBrand { get; set; }

        /// <summary>
        /// Each collection starts empty rather than null.
        /// </summary>
        public DeviceDataLists()
        {
            DebitAID = new List<string>();
            DualAID = new List<string>();
            RIDsBrand = new Dictionary<string, string>();
        }
    }
}
