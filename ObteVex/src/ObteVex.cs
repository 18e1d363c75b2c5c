namespace ObteVex {
    using System;
    using System.Net;
    using System.Net.Security;
    using System.Threading;
    using System.IO.Ports;
    using System.Collections.Generic;
    using System.Linq;
    using System.Diagnostics;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Security.Permissions;
    using Microsoft.Win32;
    using NorlaZa;

    /// <summary>
    /// Hands a single value from one thread to another: the producer calls Set, the consumer blocks
    /// in WaitForValue until it is signalled or times out. The event is never reset, so after the
    /// first Set every later wait returns true at once.
    /// </summary>
    internal class ValueAwaiter<T> : IDisposable
    {
        private T _value;
        public T Value
        {
            // Reads without waiting; call WaitForValue first to know whether a value has been set.
            get => _value;

            private set
            {
                // The field is written before the event is signalled, so a waiter released by the
                // event reads the new value rather than a stale one.
                _value = value;
                // Set may be called more than once; each call overwrites the value and the event
                // simply stays signalled.
                ValueSet.Set();
            }
        }

        /// <summary>
        /// Exposed only privately so callers cannot reset or wait on the event outside
        /// WaitForValue.
        /// </summary>
        private ManualResetEventSlim ValueSet { get; set; }

        /// <summary>
        /// The event starts unsignalled, so a wait before the first Set blocks until Set or
        /// timeout.
        /// </summary>
        public ValueAwaiter()
        {
            ValueSet = new ManualResetEventSlim();
        }

        public void Dispose()
        {
            // Null-conditional because Dispose may run more than once; calling Set or WaitForValue
            // after disposal uses a disposed event.
            ValueSet?.Dispose();
        }

        /// <summary>
        /// Public entry for producers; the property setter stays private so signalling only happens
        /// through this method.
        /// </summary>
        public void Set(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Returns true as soon as a value has been set, including one set before this call;
        /// timeout is in milliseconds, with -1 meaning wait indefinitely.
        /// </summary>
        public bool WaitForValue(int timeout)
        {
            Stopwatch s = Stopwatch.StartNew();
            do
            {
                // Waits in 50 ms slices rather than one long wait, so the timeout is re-checked
                // against the stopwatch between slices; the deadline can overshoot by up to about
                // one slice (e.g. timeout 120 returns false after roughly 150 ms).
                if (ValueSet.Wait(50))
                {
                    return true;
                }
                else
                {
                    // Gives up the rest of the time slice to other ready threads before the next
                    // wait slice.
                    Thread.Yield();
                }
            } while ((s.ElapsedMilliseconds < timeout) || (timeout == -1));
            // False means no value was set in time; Value then still holds default(T) or whatever
            // an earlier Set stored.
            return false;
        }
    }

    /// <summary>
    /// Contract a payment terminal driver implements for the point-of-sale side. Most operations
    /// come in a blocking form that returns a reply object and a callback form that returns void
    /// and reports through the supplied callbacks, with status text passed as strings along the
    /// way.
    /// </summary>
    public partial interface IHardware
    {
        /// <summary>
        /// Intializes the device host (PinPad,etc.)
        /// </summary>
        /// <param name="statsUrl">The statistics URL.</param>
        /// <param name="transUrl">The trans URL.</param>
        /// <param name="loggingCallback">The logging callback.</param>
        void DeviceInitialize(string statsUrl, string transUrl, Action<string> loggingCallback);

        /// <summary>
        /// Intializes the device (including a proxy if one is used).
        /// </summary>
        /// <param name="statsUrl">The statistics URL.</param>
        /// <param name="transUrl">The trans URL.</param>
        /// <param name="loggingCallback">The logging callback.</param>
        /// <param name="usePreconfigProxy">if set to <c>true</c> [use preconfig proxy].</param>
        /// <param name="proxy">The proxy.</param>
        void DeviceInitialize(string statsUrl, string transUrl, Action<string> loggingCallback, bool usePreconfigProxy = false, IWebProxy proxy = null);

        /// <summary>
        /// Connects the specified request object.
        /// </summary>
        /// <param name="req">The request object.</param>
        /// <returns>
        /// DeviceConnectReply object.
        /// </returns>
        DeviceConnectReply Connect(DeviceConnectRequest req);
        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        /// <returns>DeviceDisconnectReply object</returns>

        DeviceDisconnectReply Disconnect();

        /// <summary>
        /// Gets the device capabilities.
        /// </summary>
        /// <returns>DeviceCapabilitiesReply object.</returns>

        DeviceCapabilitiesReply GetDeviceCapabilities();

        /// <summary>
        /// Processes the keyed transaction.
        /// </summary>
        /// <param name="cfg">The cfg.</param>
        /// <param name="req">The req.</param>
        /// <returns>DeviceTransactionReply object.</returns>

        DeviceTransactionReply ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req);
        /// <summary>
        /// Processes the keyed transaction.
        /// </summary>
        /// <param name="cfg">The configuraiton.</param>
        /// <param name="req">The request.</param>
        /// <param name="iiasCallback">The IIAS callback (used when the account number is scanned).</param>
        /// <returns>DeviceTransactionReply object.</returns>
        DeviceTransactionReply ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Func<string, Dictionary<string, string>> iiasCallback);

        /// <summary>
        /// Processes the keyed transaction.
        /// </summary>
        /// <param name="cfg">The cfg.</param>
        /// <param name="req">The req.</param>
        /// <param name="iiasBINLookupCallback">The iias BIN Lookup callback.</param>
        /// <returns></returns>
        DeviceTransactionReply ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Func<Dictionary<string, string>> iiasBINLookupCallback);

        /// <summary>
        /// Processes the keyed transaction.
        /// </summary>
        /// <param name="cfg">The cfg.</param>
        /// <param name="req">The req.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="statusCallback">The status callback.</param>
        void ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback);

        /// <summary>
        /// Processes the keyed transaction.
        /// </summary>
        /// <param name="cfg">The configuration.</param>
        /// <param name="req">The request.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="statusCallback">The status callback.</param>
        /// <param name="iiasCallback">The IIAS callback (used when the account number is scanned).</param>
        /// <param name="iiasBINLookupCallback">The iias BIN Lookup callback.</param>
        void ProcessKeyedTransaction(DeviceKeyedTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, Func<Dictionary<string, string>> iiasBINLookupCallback);

        /// <summary>
        /// Processes the transaction.
        /// </summary>
        /// <param name="connectReq">The connect req.</param>
        /// <param name="transConfig">The trans configuration.</param>
        /// <param name="transRequest">The trans request.</param>
        /// <returns>
        /// DeviceTransactionReply object.
        /// </returns>
        DeviceTransactionReply ProcessTransaction(DeviceConnectRequest connectReq, DeviceTransactionConfig transConfig, DeviceTransactionRequest transRequest);
        /// <summary>
        /// Processes the transaction.
        /// </summary>
        /// <param name="cfg">The configuration.</param>
        /// <param name="req">The request.</param>
        /// <returns>DeviceTransactionReply object.</returns>

        DeviceTransactionReply ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req);
        /// <summary>
        /// Process the transaction EMV style (this will interact with the PinPad).
        /// </summary>
        /// <param name="cfg">The transaction configuration.</param>
        /// <param name="req">The transaction request.</param>
        /// <param name="iiasCallback">The IIAS callback (used when the account number is passed through (ie. scanned)).</param>
        /// <returns></returns>
        DeviceTransactionReply ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Func<string, Dictionary<string, string>> iiasCallback);

        /// <summary>
        /// Process the transaction EMV style (this will interact with the PinPad)
        /// </summary>
        /// <param name="cfg">The transaction configuration.</param>
        /// <param name="req">The request.</param>
        /// <param name="iiasBINLookupCallback">The iias BIN lookup callback (this is used to check the BIN and return configuration items).</param>
        /// <returns></returns>
        DeviceTransactionReply ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Func<Dictionary<string, string>> iiasBINLookupCallback);

        /// <summary>
        /// Processes the transaction.
        /// </summary>
        /// <param name="cfg">The cfg.</param>
        /// <param name="req">The req.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="statusCallback">The status callback.</param>
        void ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback);

        /// <summary>
        /// Processes the transaction.
        /// </summary>
        /// <param name="cfg">The cfg.</param>
        /// <param name="req">The req.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="statusCallback">The status callback.</param>
        /// <param name="iiasCallback">The IIAS callback (used when the account number is read a BIN lookup will take place).</param>
        /// <param name="iiasBINLookupCallback">The iias BIN lookup callback.</param>
        void ProcessTransaction(DeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> callback, Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, Func<Dictionary<string, string>> iiasBINLookupCallback);

        /// <summary>
        /// Sets the deferred amount (in case it is needed after a preauth is done in several steps).
        /// </summary>
        /// <param name="deferredAmount">The deferred amount.</param>
        void DeviceSetDeferredAmount(DeviceDeferredAmountRequest deferredAmount);
        /// <summary>
        /// Transactions the cancel.
        /// </summary>
        /// <returns>DeviceTransactionCancelReply object.</returns>
        DeviceTransactionCancelReply TransactionCancel();
        /// <summary>
        /// Configures the specified XML.
        /// </summary>
        /// <param name="xml">The XML string.</param>
        /// <param name="responseCallback">The response callback.</param>
        /// <param name="statusCallback">The status callback.</param>
        void Configure(string xml, Action<DeviceDataReply> responseCallback, Action<string> statusCallback);
        /// <summary>
        /// Configures the specified XML.
        /// </summary>
        /// <param name="xml">The XML string.</param>
        /// <returns>DeviceDataReply object.</returns>
        DeviceDataReply Configure(string xml);
        
        /// <summary>
        /// Downloads the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="responseCallback">The response callback.</param>
        /// <param name="statusCallback">The status callback.</param>
        void Download(byte[] data, Action<DeviceDataReply> responseCallback, Action<string> statusCallback);
        
        /// <summary>
        /// Downloads the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns> DeviceDataReply object.</returns>

        DeviceDataReply Download(byte[] data);
        /// <summary>
        /// Sends a pass through command to the device. Used when a device command needs to be sent and one is not available.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns>System.String.</returns>
        string SendPassThroughCommand(string s);
        /// <summary>
        /// Sends a pass through command to the device. Used when a device command needs to be sent and one is not available.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <param name="callback">The callback (for asynchronous responses).</param>
        /// <returns>System.String.</returns>
        string SendPassThroughCommand(string s, Action<string> callback);

        /// <summary>
        /// Resets the device (clears the device).
        /// </summary>
        /// <returns>DeviceResetReply</returns>
        DeviceResetReply Reset();
        /// <summary>
        /// Reboots the device (restarts the device).
        /// </summary>
        /// <returns>DeviceRebootReply object.</returns>
        DeviceRebootReply Reboot();

        /// <summary>
        /// Processes the form start.
        /// </summary>
        /// <param name="req">The req.</param>
        /// <param name="callback">The callback.</param>
        void ProcessFormStart(DeviceFormRequest req, Action<DeviceFormReplyBase> callback);
        /// <summary>
        /// Processes the form update.
        /// </summary>
        /// <param name="req">The req.</param>
        /// <param name="callback">The callback.</param>
        void ProcessFormUpdate(DeviceFormRequest req, Action<DeviceFormReplyBase> callback);
        /// <summary>
        /// Processes the form line item.
        /// </summary>
        /// <param name="req">The req.</param>
        /// <param name="callback">The callback.</param>
        void ProcessFormLineItem(DeviceFormLineItemRequest req, Action<DeviceFormReplyBase> callback);
        /// <summary>
        /// Processes the form end.
        /// </summary>
        /// <param name="callback">The callback.</param>
        void ProcessFormEnd(Action<DeviceFormReplyBase> callback);

    }

}
