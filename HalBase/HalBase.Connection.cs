/*
 * Covers the connection lifecycle and the calls made during a form session. DeviceConnect and
 * DeviceDisconnect run one at a time under _connectionLockObject; a non-null DeviceApi marks the
 * device as connected, and CloseConnection tears the link down on a failed connect and on
 * disconnect. Form updates and line items run under _formSessionLock. They need a running form,
 * call DeviceApi, and report through InvokeCallback to the form's callback; device errors become
 * InternalFailure results instead of exceptions. Before a disconnect closes the link, any running
 * form is ended and any running transaction is cancelled.
 */
using System;
using System.Linq;
using System.Net;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using NorlaZa;

namespace FenviLin
{
    /// <summary>
    /// Initialize, connect and disconnect, the form update and line-item calls, and the helpers
    /// that stop a running form or transaction.
    /// </summary>
    public abstract partial class HalBase : ITaldeToDevice, IDeviceFactory, IDisposable
    {
        /// <summary>
        /// The host's log, told how each connect and disconnect ended.
        /// </summary>
        private Action<string> ClientLog { get; set; }

        /// <summary>
        /// Does not touch the device link. It updates the URLs and proxy settings, merges the data
        /// lists and stores the host log callback, and each call replaces what the last one set.
        /// </summary>
        public void DeviceInitialize(string statsURL, string transURL, DeviceDataLists dataLists, Action<string> logCallback, bool usePreconfiguredWebProxy = false, IWebProxy webProxy = null)
        {
            Log.Write("FenviLin.DeviceInitialize: Starting.", Logger.RecordType.Hal);
            DeviceUpdateURLs(Config.IsDebug, statsURL, transURL, usePreconfiguredWebProxy, webProxy);
            // The caller's AID lists come before the INI's and the built-in ones.
            Config.ProcessorConfig.UpdateDataLists(dataLists);
            ClientLog = logCallback;
            Log.Write("FenviLin.DeviceInitialize: Finished.", Logger.RecordType.Hal);
        }

        /// <summary>
        /// Loads the settings (INI, comm, transaction) and creates the device API through
        /// CreateDeviceApi, opens the link, then runs the device's own initialization, whose
        /// device config (make, model, processor) completes the settings.
        /// </summary>
        public DeviceConnectReply DeviceConnect(DeviceConnectRequest req)
        {
            // The elapsed time is written in the finally block, so every path is timed, early
            // returns included.
            var execTime = new ExecutionTime();
            // A second DeviceConnect waits here, then finds DeviceApi set and returns "1"/Fail.
            lock (_connectionLockObject)
            {
                try
                {
                    Log.Write("FenviLin.DeviceConnect: Starting.", Logger.RecordType.Hal);
                    // DeviceApi is set only after a connect fully succeeds, so a non-null value
                    // means a complete earlier connect.
                    if (DeviceApi != null)
                    {
                        Log.Write("DeviceConnect: Error. The device is already connected.", Logger.RecordType.Error);
                        return new DeviceConnectReply { responsecode = "1", response = "Fail", description = "The device is already connected." };
                    }

                    Config.ConfigureBeforeConnection(req);
                    // Comm is kept before connecting so CloseConnection can still disconnect it if
                    // a later step throws.
                    Comm = Config.CommConfig.Comm;

                    var connectResult = Comm.Connect();
                    if (connectResult.Status != ConnectionStatusType.Connected)
                        throw new ErrorException("2", "Error", "Failed to connect to the device. " + connectResult, CommandStatusType.ConnectionLost, null);

                    var initResponse = Config.DeviceApi.InitDevice();
                    if (initResponse.Result.IsNotCompleted)
                        throw new ErrorException("2", "Error", "Device initialization failed. " + initResponse.Result.Message, initResponse.Result.Code, null);

                    // The device config is stored before DeviceApi is published, so the reply and
                    // the logs below can read the make, model and serial number from it.
                    Config.DeviceConfig = initResponse.DeviceConfig;
                    DeviceApi = Config.DeviceApi;

                    var reply = new DeviceConnectReply
                    {
                        responsecode = "0",
                        response = "Success",
                        description = "Connected on " + Config.CommConfig.Name,
                        deviceMake = Config.DeviceConfig.DeviceMake,
                        deviceModel = Config.DeviceConfig.DeviceModel
                    };
                    Log.Write($"DeviceConnect: Connected. Make: '{reply.deviceMake}', Model: '{reply.deviceModel}', Serial number: '{Config.DeviceConfig.DeviceSerialNumber}'.", Logger.RecordType.Information);
                    // The host sees, for example, "Connected on <name>: <make>/<model> - serial
                    // <serial>".
                    ClientLog?.Invoke($"{reply.description}: {reply.deviceMake}/{reply.deviceModel} - serial {Config.DeviceConfig.DeviceSerialNumber}");
                    return reply;
                }
                catch (ErrorException ex)
                {
                    Log.Write("DeviceConnect: Error. " + ex.Description, Logger.RecordType.Error);
                    ClientLog?.Invoke(ex.Description);
                    CloseConnection();
                    return (DeviceConnectReply)ex;
                }
                catch (Exception ex)
                {
                    Log.Write("DeviceConnect: Error. " + ex.Message, Logger.RecordType.Error);
                    ClientLog?.Invoke(ex.Message);
                    CloseConnection();
                    // Any other exception becomes code "2", with its message appended to the
                    // description.
                    return new DeviceConnectReply { responsecode = "2", response = "Error", description = "Device connection failed. " + ex.Message };
                }
                finally
                {
                    Log.WriteTrace("FenviLin.DeviceConnect: " + execTime.Elapsed(), Logger.RecordType.ExecTime);
                    Log.Write("FenviLin.DeviceConnect: Finished.", Logger.RecordType.Hal);
                }
            }
        }

        public DeviceDisconnectReply DeviceDisconnect()
        {
            lock (_connectionLockObject)
            {
                Log.Write("FenviLin.DeviceDisconnect: Starting.", Logger.RecordType.Hal);
                // When no device is connected, nothing is done and "1"/Fail is returned.
                if (DeviceApi == null)
                    return new DeviceDisconnectReply { responsecode = "1", response = "Fail", description = "The device is not connected." };

                // The form is ended and the transaction cancelled while the link is still open, so
                // both can still reach the device.
                FinalizeFormProcessIfRunning();
                TerminateTransactionInProcess();
                try
                {
                    CloseConnection();
                    return new DeviceDisconnectReply { responsecode = "0", response = "Success", description = "Disconnected." };
                }
                catch (ErrorException ex)
                {
                    return (DeviceDisconnectReply)ex;
                }
                catch (Exception ex)
                {
                    Log.Write("DeviceDisconnect: Error. " + ex.Message, Logger.RecordType.Error);
                    return new DeviceDisconnectReply { responsecode = "2", response = "Error", description = "Disconnect failed. " + ex.Message };
                }
            }
        }

        /// <summary>
        /// Closes the link and drops the device API; the next DeviceConnect creates both anew.
        /// </summary>
        private void CloseConnection()
        {
            // Config.DeviceApi is preferred because after a failed connect the DeviceApi property
            // is still null while Config holds the API that was created.
            var api = Config.DeviceApi ?? DeviceApi;
            // Cleared first, so form calls report the device as not connected even if the
            // disconnect below throws.
            DeviceApi = null;
            try
            {
                Comm?.Disconnect();
            }
            finally
            {
                // Runs even when Disconnect throws, so the next DeviceConnect always starts from
                // an empty Comm and a disposed API; the exception itself still reaches the caller.
                Comm = null;
                api?.Dispose();
            }
        }

        public void DeviceProcessFormUpdate(DeviceFormRequest formRequest)
        {
            var executionTime = new ExecutionTime();
            // Shares _formSessionLock with FinalizeFormProcessIfRunning, so an update never runs
            // while a form is being ended.
            lock (_formSessionLock)
            {
                // Without a running form the request is only logged and no callback is made.
                if (!IsFormProcessRunning(nameof(DeviceProcessFormUpdate)))
                    return;

                EntryResponse response;
                try
                {
                    response = DeviceApi.UpdateFormProperties(GetUpdateProperties(formRequest).ToArray());
                }
                catch (Exception ex)
                {
                    Log.Write("DeviceProcessFormUpdate: Error. " + ex.Message, Logger.RecordType.Error);
                    // A device failure still reaches the form's callback, as an InternalFailure
                    // result carrying the exception text.
                    response = new EntryResponse { Result = new ResultType(CommandStatusType.InternalFailure, ex.Message) };
                }

                // The callback is tagged with the form name; the result and the device's data go
                // to the running form's callback.
                InvokeCallback(nameof(DeviceProcessFormUpdate), formRequest.FormName, response.Result, response.Data, FormResponseCallback);
            }
        }

        public void DeviceProcessFormLineItem(DeviceFormLineItemRequest formLineItemRequest)
        {
            var executionTime = new ExecutionTime();
            lock (_formSessionLock)
            {
                if (!IsFormProcessRunning(nameof(DeviceProcessFormLineItem)))
                    return;

                EntryResponse response;
                try
                {
                    // Each line goes to the request's list control, its line number as the index.
                    var items = (formLineItemRequest.LineItems ?? new FormLineItem[0])
                        .Select(item => new FormListItem(formLineItemRequest.ControlId, item.LineNumber.ToString(), item.Text))
                        .ToArray();
                    response = DeviceApi.AddFormListItems(formLineItemRequest.ClearDisplay, items);
                }
                catch (Exception ex)
                {
                    Log.Write("DeviceProcessFormLineItem: Error. " + ex.Message, Logger.RecordType.Error);
                    response = new EntryResponse { Result = new ResultType(CommandStatusType.InternalFailure, ex.Message) };
                }

                // Unlike an update, the line-item callback is tagged with the control id rather
                // than a form name.
                InvokeCallback(nameof(DeviceProcessFormLineItem), formLineItemRequest.ControlId, response.Result, response.Data, FormResponseCallback);
            }
        }

        /// <summary>
        /// A form is running from DeviceProcessFormStart until DeviceProcessFormEnd; updates and
        /// line items need one and a connected device.
        /// </summary>
        private bool IsFormProcessRunning(string caller)
        {
            // The connection check comes first, so a disconnected device is reported as such even
            // while a form callback is still set.
            if (DeviceApi == null)
            {
                Log.Write($"{caller}: Error. The device is not connected.", Logger.RecordType.Error);
                return false;
            }

            // A non-null FormResponseCallback is what marks a form as running.
            if (FormResponseCallback == null)
            {
                Log.Write($"{caller}: Error. No form process is running.", Logger.RecordType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The device's form events (a button, a signature) go to the callback of the running form.
        /// </summary>
        private void ProcessFormEvent(DeviceFormReply reply)
        {
            // The reply may be null, so it is read with ?. here.
            Log.WriteTrace($"FenviLin.ProcessFormEvent: Form event: '{reply?.description}', exit type '{reply?.ExitType}'.", Logger.RecordType.Trace);
            // When no form is running, the event is dropped.
            FormResponseCallback?.Invoke(reply);
        }

        /// <summary>
        /// Ends a running form (clears the screen, tells its callback) before a transaction, a
        /// reset, a reboot, a disconnect or disposal.
        /// </summary>
        private void FinalizeFormProcessIfRunning()
        {
            lock (_formSessionLock)
            {
                // Either a callback or a session counts as running, so a form that is only partly
                // set up or partly ended is still ended.
                if (FormResponseCallback == null && FormSession == null)
                    return;

                Log.Write("FinalizeFormProcessIfRunning: Ending the running form process.", Logger.RecordType.Information);
                // A C# lock can be re-entered on the same thread, so DeviceProcessFormEnd can take
                // _formSessionLock again without blocking.
                DeviceProcessFormEnd();
            }
        }

        /// <summary>
        /// Cancels a running transaction and waits for it to return (DeviceTransactionCancel).
        /// </summary>
        private void TerminateTransactionInProcess()
        {
            // WaitOne(0) tests the handle without blocking: a signalled handle means no
            // transaction is running, and a null handle is treated the same way.
            if (NoTransactionInProgress == null || NoTransactionInProgress.WaitOne(0))
                return;

            Log.Write("TerminateTransactionInProcess: Cancelling the transaction in process.", Logger.RecordType.Information);
            DeviceTransactionCancel();
        }
    }
}
