/*
 * Uploads a file to a device over an IDeviceComm connection with a short text command exchange: a
 * version query, an upload request naming the file and its size, the raw content in fixed-size
 * packets, and an optional reset. SendFileAsync drives the sequence; each step sends a command,
 * then waits on the shared Response event until OnResponseReceived signals a terminated reply that
 * it has collected in ReceivedBytes. OnResponseReceived is subscribed to Comm.DataReceived only
 * while an upload is running. Each step returns a StringResponse, and the first one that is not
 * completed becomes the upload's result. SendFile wraps the async path for synchronous callers,
 * and the steps assume only one exchange is in progress on an instance at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace DeviceFramework.Communications
{
    /// <summary>
    /// Holds a connection, a reply buffer and a reply signal that every step of an upload shares,
    /// plus the packet size and the timeouts fixed at construction.
    /// </summary>
    public class NetLoaderProtocol
    {
        private Logger Log { get; set; }

        private IDeviceComm Comm { get; set; }

        /// <summary>
        /// Set by OnResponseReceived when a chunk ends in a terminator byte and awaited by each
        /// step; SendFileAsync replaces it after every upload.
        /// </summary>
        private AsyncAutoResetEvent Response { get; set; }

        /// <summary>
        /// Collects bytes across chunks until a step drains it with TakeAll, so a reply split over
        /// several events is read as one.
        /// </summary>
        private LockingList<byte> ReceivedBytes { get; set; }

        /// <summary>
        /// Pairs a step's outcome with the reply text; Response is null whenever Result is a
        /// failure.
        /// </summary>
        private struct StringResponse
        {
            public ResultType Result { get; private set; }

            public string Response { get; private set; }

            public StringResponse(string response)
                : this()
            {
                // Success always carries ResultType.Completed, which SendFileAsync tests through
                // IsNotCompleted.
                Result = ResultType.Completed; Response = response;
            }

            public StringResponse(CommandStatusType code, string message)
                : this()
            {
                Result = new ResultType { Code = code, Message = message }; Response = null;
            }
        }

        /// <summary>
        /// Partial is sent as "P" and Full as "F" in the upload request.
        /// </summary>
        public enum InstallType { Partial = 0, Full }

        /// <summary>
        /// Bytes per content packet; SendFileContent divides by it, so it must be greater than
        /// zero.
        /// </summary>
        int PacketSize { get; set; }

        /// <summary>
        /// Timeouts are passed to Task.Delay as milliseconds, one per reply the upload waits for.
        /// </summary>
        int VersionResponseTimeout { get; set; }

        int UploadRequestResponseTimeout { get; set; }

        int ContentUploadResponseTimeout { get; set; }

        public NetLoaderProtocol(IDeviceComm comm, int packetSize, int versionResponseTimeout, int uploadRequestResponseTimeout, int contentUploadResponseTimeout, Logger log)
        {
            Log = log;
            ContentUploadResponseTimeout = contentUploadResponseTimeout;
            VersionResponseTimeout = versionResponseTimeout;
            UploadRequestResponseTimeout = uploadRequestResponseTimeout;
            Comm = comm;
            PacketSize = packetSize;
            Response = new AsyncAutoResetEvent("NetLoaderProtocol.Response", Log);
            ReceivedBytes = new LockingList<byte>();
        }

        /// <summary>
        /// Runs SendFileAsync on a pool thread and blocks on Result; since the async method does
        /// not run on the blocked caller's thread, its continuations do not need that thread to
        /// resume.
        /// </summary>
        public ResultType SendFile(string fileName, InstallType installType, bool doResetAfterUpload, byte[] fileContent = null, Action<string, int, int> progressCallback = null)
        {
            try
            {
                using (var sendTask = Task.Run(
                    async () =>
                    {
                        return await SendFileAsync(fileName, installType, doResetAfterUpload, fileContent, progressCallback);
                    }
                ))
                {
                    return sendTask.Result;
                }
            }
            catch (AggregateException ex)
            {
                // Result wraps failures in an AggregateException; the first inner exception is
                // thrown so callers see the original exception type.
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// When fileContent is supplied the disk is not read, but fileFullName still supplies the
        /// name sent in the upload request, so it must still be a usable path string. Setup and
        /// read failures come back as a ResultType; an exception thrown by a step propagates after
        /// the finally block has cleaned up.
        /// </summary>
        public async Task<ResultType> SendFileAsync(string fileFullName, InstallType installType, bool doResetAfterUpload, byte[] fileContent = null, Action<string, int, int> progressCallback = null)
        {
            ResultType result;

            // A no-op callback lets every step report progress without null checks.
            var progress = progressCallback ?? new Action<string, int, int>((status, cur, total) => { });

            if (fileContent == null)
            {
                if (!File.Exists(fileFullName))
                {
                    return new ResultType
                    {
                        Code = CommandStatusType.InvalidRequest,
                        Message = string.Format("The file '{0}' not found", fileFullName)
                    };
                }

                try
                {
                    // The read runs on a pool thread; a failure is turned into InternalFailure
                    // instead of being thrown.
                    fileContent = await Task.Run(() => File.ReadAllBytes(fileFullName));
                }
                catch (Exception ex)
                {
                    return new ResultType
                    {
                        Code = CommandStatusType.InternalFailure,
                        Message = string.Format("Failed to read the file '{1}' from the disk. {0}", ex.Message, fileFullName)
                    };
                }
            }

            // We are doing all communication over this connection, so we have to make sure
            // that we are connected and buffers are clean.
            try
            {
                // Connects only when needed; a connection that does not report Connected ends the
                // upload with ConnectionLost.
                if (!Comm.IsConnected)
                {
                    var connectionResult = Comm.Connect();
                    if (connectionResult.Status != ConnectionStatusType.Connected)
                    {
                        return new ResultType
                        {
                            Code = CommandStatusType.ConnectionLost,
                            Message = "Failed to connect. " + connectionResult.ErrorMessage
                        };
                    }
                }

                // Drops anything already pending so the first reply read is the answer to the
                // version query.
                Comm.ClearReceivedData(int.MaxValue);
            }
            catch (Exception ex)
            {
                return new ResultType
                {
                    Code = CommandStatusType.ConnectionLost,
                    Message = "Failed to connect. " + ex.Message
                };
            }

            try
            {
                // Subscribes before the first command is sent so that a fast reply is not missed.
                Comm.DataReceived += OnResponseReceived;

                progress("Handshake", 0, 0);

                // The version reply must parse before any upload request is sent; its Result is
                // returned unchanged on failure.
                var netLoaderVersionCheckResult = await GetNetLoaderVersion();
                if (netLoaderVersionCheckResult.Result.IsNotCompleted)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileAsync: Error. Version retrieval failed. " + netLoaderVersionCheckResult.Result, Logger.RecordType.Trace);
                    return netLoaderVersionCheckResult.Result;
                }
                Log.WriteTrace(string.Format("NetLoader version {0} detected.", netLoaderVersionCheckResult.Response), Logger.RecordType.Trace);

                progress("Initializing", 0, 0);

                // Only the file name part of fileFullName goes to the device, with the length of
                // the bytes actually being sent.
                var fileSizeResponse = await SendFileUploadRequest(new FileInfo(fileFullName).Name, fileContent.Length, installType);
                if (fileSizeResponse.Result.IsNotCompleted)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileAsync: Error. Upload request failed. " + fileSizeResponse.Result, Logger.RecordType.Trace);
                    return fileSizeResponse.Result;
                }
                Log.WriteTrace("NetLoader responded OK and ready to receive the file.", Logger.RecordType.Trace);

                // Uploads in PacketSize chunks and waits for the device's final verdict.
                var contentUploadResponse = await SendFileContent(fileContent, PacketSize, progress);
                if (contentUploadResponse.Result.IsNotCompleted)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileAsync: Error. File content uploading failed. " + contentUploadResponse.Result, Logger.RecordType.Trace);
                    return contentUploadResponse.Result;
                }
                Log.WriteTrace("File successfully uploaded.", Logger.RecordType.Trace);

                // The reset is sent only after a successful upload and without waiting for any
                // reply.
                if (doResetAfterUpload)
                {
                    progress("Reboot", 100, 100);

                    await SendReset();
                }

                result = ResultType.Completed;
            }
            finally
            {
                // Unsubscribing, clearing and resetting the signal keeps leftovers out of the next
                // call on this instance; the event is replaced so that a waiter left behind by a
                // timeout cannot take a later signal.
                Comm.DataReceived -= OnResponseReceived;
                // Cleanup all received data.
                Comm.ClearReceivedData(int.MaxValue);
                // Resetting clears a signal left over from this upload before the event is
                // replaced.
                Response.Reset();
                Response = new AsyncAutoResetEvent("NetLoaderProtocol.Response", Log);
            }

            // Reached only when every step completed, because each failure returns from inside the
            // try.
            return result;
        }

        /// <summary>
        /// Sends "VER:" and waits for a zero-terminated, dot-separated numeric version. Example:
        /// reply bytes "1.2.3" followed by 0 decode to "1.2.3", all three parts parse, and the text
        /// is returned as the version.
        /// </summary>
        private async Task<StringResponse> GetNetLoaderVersion()
        {
            try
            {
                Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Starting. Sending Version Request.", Logger.RecordType.Trace);

                await Task.Run(() =>
                {
                    Comm.SendData(Encoding.ASCII.GetBytes("VER:"));
                });

                Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Waiting for the Version Request Response.", Logger.RecordType.Trace);
                // The wait is wrapped in a task so it can race Task.Delay; on timeout it is simply
                // left pending.
                var waitingTask = Task.Run(async () =>
                    {
                        await Response.WaitAsync();
                    }
                );

                var responseTimeout = Task.Delay(VersionResponseTimeout);

                if (await Task.WhenAny(waitingTask, responseTimeout) != waitingTask)
                {
                    Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Error. Version Request Response Timed-out.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.NoResponse, "The device NetLoader protocol is not detected.");
                }

                Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Response wait is over, response received.", Logger.RecordType.Trace);

                // Analyze received response.
                var receivedBytes = ReceivedBytes.TakeAll().ToArray();

                // A signal with no buffered bytes counts as an invalid reply rather than a
                // timeout.
                if (receivedBytes.Length == 0)
                {
                    Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Error. Device returned zero bytes response to the version request.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device NetLoader protocol is not detected, zero bytes response.");
                }

                // This exact three-byte reply is checked before the terminator test because it
                // ends in 21, not 0, and would otherwise be reported as a malformed reply; it gets
                // its own message asking for the protocol to be turned on.
                if (receivedBytes.SequenceEqual(new byte[] { 0, (byte)1, (byte)21 }))
                {
                    Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Error. We received NAK response, XPI/FA is running, NetLoader is not available.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The NetLoader protocol is off, please enter to the device admin panel and turn it on.");
                }

                // Replies end with a single zero byte, which is stripped before decoding.
                if (receivedBytes[receivedBytes.Length - 1] != 0)
                {
                    Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Error. The last byte of the version request response is not 0x00.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device NetLoader protocol is not detected, invalid response format.");
                }

                var versionString = Encoding.ASCII.GetString(receivedBytes, 0, receivedBytes.Length - 1);
                var versionParts = versionString.Split(new[] { '.' });

                int versionData;
                // Every dot-separated part must parse as an int; versionData only receives the
                // parsed value and is discarded, and a reply such as "1.x" fails here.
                if (versionParts.Any((ver) => !int.TryParse(ver, out versionData)))
                {
                    Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Error. The version number parts cannot be parsed to int.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device NetLoader protocol is not detected, invalid version number.");
                }

                return new StringResponse(versionString);
            }
            finally
            {
                Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Finished.", Logger.RecordType.Trace);
            }
        }


        /// <summary>
        /// Sends the DLD: request describing the file and waits for the device to accept it with
        /// exactly "OK".
        /// </summary>
        private async Task<StringResponse> SendFileUploadRequest(string fileName, int fileLength, InstallType installType)
        {
            try
            {
                // Only backslashes are treated as separators. Example: "dir\app.bin" becomes
                // "app.bin", while a name with no backslash is sent unchanged.
                var indLastSlash = fileName.LastIndexOf('\\');
                if (indLastSlash != -1) fileName = fileName.Substring(indLastSlash + 1);

                Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Starting. Sending Version Request.", Logger.RecordType.Trace);

                await Task.Run(() =>
                {
                    // Each field is followed by a zero byte. Example: "app.bin", 1000 bytes, Full
                    // gives "DLD:app.bin", 0, "1000", 0, "644", 0, "usr1", 0, "users", 0, "F", 0.
                    Comm.SendData(Encoding.ASCII.GetBytes(string.Format("DLD:{0}\0{1}\0644\0usr1\0users\0{2}\0", fileName, fileLength, installType == InstallType.Partial ? "P" : "F")));
                });

                Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Waiting for the File Header Request Response.", Logger.RecordType.Trace);
                var waitingTask = Task.Run(async () =>
                    {
                        await Response.WaitAsync();
                    }
                );

                var responseTimeout = Task.Delay(UploadRequestResponseTimeout);

                // A timeout here is NoResponse, separate from the malformed-reply cases below.
                if (await Task.WhenAny(waitingTask, responseTimeout) != waitingTask)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Error. File Header Request Response Timed-out.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.NoResponse, "The device did not respond to the attempt to upload the file header.");
                }

                var receivedBytes = ReceivedBytes.TakeAll().ToArray();

                if (receivedBytes.Length == 0)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Error. Device returned zero bytes response to the upload request.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The file upload request failed, zero bytes response.");
                }

                if (receivedBytes[receivedBytes.Length - 1] != 0)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Error. The last byte of the header request response is not 0x00.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device returned an invalid response to the file uploading request.");
                }

                var result = Encoding.ASCII.GetString(receivedBytes, 0, receivedBytes.Length - 1);

                // Any text other than exactly "OK" is a rejection, and the device's text is put
                // into the message.
                if (result != "OK")
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Error. The last byte of the header request response is not 0x00.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.Rejected, string.Format("The file upload request have failed with the code {0}.", result));
                }

                return new StringResponse(result);
            }
            finally
            {
                Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Finished.", Logger.RecordType.Trace);
            }
        }

        /// <summary>
        /// Streams the content in packets, stopping early if the device answers mid-stream, then
        /// waits for the install verdict. An empty file gives zero packets and goes straight to the
        /// wait.
        /// </summary>
        private async Task<StringResponse> SendFileContent(byte[] fileContent, int packetSize, Action<string, int, int> progressCallback)
        {
            try
            {
                var fileLength = fileContent.Length;
                // Rounds up. Example: 2500 bytes with 1024-byte packets gives 2 full packets plus
                // a remainder of 452, so 3 packets.
                var packetCount = fileLength / packetSize;
                if ((fileLength % packetSize) != 0) packetCount++;

                Log.WriteTrace(string.Format("NetLoaderProtocol.SendFileUploadRequest: Starting. Sending File Content. Packets count: {0:N0}, Packet Size: {1:N0} bytes.", packetCount, packetSize), Logger.RecordType.Trace);

                progressCallback("Uploading", 0, fileLength);

                var bytesSent = 0;

                for (int k = 0; k < packetCount; k++)
                {
                    var curPos = packetSize * k;
                    var remainingBytes = fileLength - curPos;
                    // Only the last packet can be shorter; in the example it starts at 2048 and
                    // carries 452 bytes.
                    var curPacketSize = remainingBytes >= packetSize ? packetSize : remainingBytes;
                    var packetData = fileContent.SubArray(curPos, curPacketSize);

                    await Task.Run(() =>
                        {
                            Comm.SendData(packetData);
                        }
                    );

                    bytesSent += curPacketSize;

                    // We received an error response, abort.
                    if (Response.IsSignaled && bytesSent != fileLength)
                    {
                        Response.Reset();
                        // Draining the buffer for the log also keeps that reply from being read as
                        // a later answer.
                        Log.WriteTrace(string.Format("NetLoaderProtocol.SendFileUploadRequest: Data received before sending have finished: '{0}'.", ReceivedBytes.TakeAll().ToArray().ToEscapedString()), Logger.RecordType.Trace);
                        return new StringResponse(CommandStatusType.Rejected, "Device returned the upload error");
                    }

                    // Reports bytes sent against the total, so the callback's third argument stays
                    // fileLength throughout the loop.
                    progressCallback("Uploading", bytesSent, fileLength);
                }

                // The progress values switch from byte counts to 100 of 100 for the install phase.
                progressCallback("Installing", 100, 100);

                Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Waiting for the File Header Request Response.", Logger.RecordType.Trace);
                var waitingTask = Task.Run(async () =>
                    {
                        await Response.WaitAsync();
                    }
                );

                // The install verdict has its own timeout, separate from the version and request
                // timeouts.
                var responseTimeout = Task.Delay(ContentUploadResponseTimeout);

                if (await Task.WhenAny(waitingTask, responseTimeout) != waitingTask)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Error. File Header Request Response Timed-out.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.NoResponse, "The device did not respond to the attempt to upload the file header.");
                }

                var receivedBytes = ReceivedBytes.TakeAll().ToArray();
                if (receivedBytes.Length == 0)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Error. Device returned zero bytes response to the file content uploading.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The file content uploading failed, zero bytes response.");
                }

                if (receivedBytes[receivedBytes.Length - 1] != 0)
                {
                    Log.WriteTrace("NetLoaderProtocol.SendFileUploadRequest: Error. The last byte of the header request response is not 0x00.", Logger.RecordType.Trace);
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device returned an invalid response to the file uploading request.");
                }

                // The trailing zero terminator is removed before the verdict text is compared.
                var result = Encoding.ASCII.GetString(receivedBytes, 0, receivedBytes.Length - 1);
                Log.WriteTrace(string.Format("NetLoaderProtocol.SendFileUploadRequest: Device returned '{0}'.", result), Logger.RecordType.Trace);

                // Both replies count as success; "DNLD_RBOOT" also adds the rebooting note to the
                // progress message. Any other text is a rejection.
                if (result == "DNLD_DONE" || result == "DNLD_RBOOT")
                {
                    var message = "Success. Uploaded and Installed";
                    if (result == "DNLD_RBOOT") message += ". Rebooting";
                    progressCallback(message, 100, 100);

                    return new StringResponse(result);
                }
                else
                {
                    progressCallback("Upload failed", 0, 0);
                    // The progress callback is told the upload failed before the Rejected result
                    // is returned.
                    return new StringResponse(CommandStatusType.Rejected, "The file upload have failed");
                }
            }
            finally
            {
                Log.WriteTrace("NetLoaderProtocol.SendFileContent: Finished.", Logger.RecordType.Trace);
            }
        }

        /// <summary>
        /// Sends "RST:" and returns without reading a reply; the handler is still subscribed, and
        /// whatever it collects is discarded by SendFileAsync's cleanup.
        /// </summary>
        private async Task SendReset()
        {
            try
            {
                Log.WriteTrace("NetLoaderProtocol.SendReset: Starting. Sending Device Reset.", Logger.RecordType.Trace);

                await Task.Run(() =>
                {
                    Comm.SendData(Encoding.ASCII.GetBytes("RST:"));
                });
            }
            finally
            {
                Log.WriteTrace("NetLoaderProtocol.GetNetLoaderVersion: Finished.", Logger.RecordType.Trace);
            }
        }

        /// <summary>
        /// Runs on Comm's DataReceived event while an upload is in progress, appending each chunk
        /// to ReceivedBytes and signalling the waiting step.
        /// </summary>
        private void OnResponseReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                Log.WriteTrace("NetLoaderProtocol.OnResponseReceived: Starting.", Logger.RecordType.Trace);

                // ReceivedData must be a byte array; any other type makes the cast throw inside
                // the event handler.
                var receivedBytes = (byte[])e.ReceivedData;
                Log.WriteTrace("NetLoaderProtocol.OnResponseReceived: Adding received bytes to ReceivedBytes.", Logger.RecordType.Trace);
                ReceivedBytes.AddRange(receivedBytes);
                // Passes the chunk's length back to Comm.ClearReceivedData as an object, after the
                // chunk has been copied into ReceivedBytes.
                Comm.ClearReceivedData((object)receivedBytes.Length);
                Log.WriteTrace("NetLoaderProtocol.OnResponseReceived: Setting Response event.", Logger.RecordType.Trace);
                // The signal is set only when a chunk ends with a reply terminator, so a reply
                // split over several chunks wakes the waiting step once it is whole.
                if (receivedBytes.Length > 0 && (receivedBytes[receivedBytes.Length - 1] == 0 || receivedBytes[receivedBytes.Length - 1] == 21))
                    Response.Set();
            }
            finally
            {
                Log.WriteTrace("NetLoaderProtocol.OnResponseReceived: Finished.", Logger.RecordType.Trace);
            }
        }
    }
}
