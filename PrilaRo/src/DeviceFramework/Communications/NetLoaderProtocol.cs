/*
 * Uploads a file to a device over an IDeviceComm link using a short text-command exchange: a
 * version handshake ("VER:"), an upload request ("DLD:"), the raw file bytes in fixed-size
 * packets, and optionally a reset ("RST:"). SendFileAsync runs these steps in order, and the first
 * three return a StringResponse whose Result ends the sequence at the first failure. Incoming
 * bytes reach OnResponseReceived, which appends them to ReceivedBytes and sets the Response event
 * when a chunk ends with a terminator byte. Each step then waits on that event with its own
 * timeout and drains the whole buffer as its reply. The handler is attached only for the length of
 * one SendFileAsync call, and the buffer and event are reset when it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PrilaRo.DeviceFramework.CommonTypes;
using PrilaRo.DeviceFramework.Data;

namespace PrilaRo.DeviceFramework.Communications
{
    /// <summary>
    /// ReceivedBytes and Response are shared by every step and by the event handler, so two
    /// SendFileAsync calls running at once on one instance would read each other's replies.
    /// </summary>
    public class NetLoaderProtocol
    {
        /// <summary>
        /// Becomes the last field of the DLD request: Partial sends "P" and Full sends "F".
        /// </summary>
        public enum InstallType
        {
            Partial,
            Full
        }

        /// <summary>
        /// Carries a step's outcome together with the reply text. Response is null whenever Result
        /// holds a failure code.
        /// </summary>
        private struct StringResponse
        {
            public ResultType Result { get; private set; }
            public string Response { get; private set; }

            public StringResponse(string response)
            {
                // Assigning default first lets the constructor call the auto-property setters,
                // because a struct constructor must initialise every field before it uses this.
                this = default(StringResponse);
                Result = ResultType.Completed;
                Response = response;
            }

            public StringResponse(CommandStatusType code, string message)
            {
                this = default(StringResponse);
                Result = new ResultType { Code = code, Message = message };
                Response = null;
            }
        }
        
        private Logger Log { get; set; }
        private IDeviceComm Comm { get; set; }
        /// <summary>
        /// Set by OnResponseReceived and awaited by each step. It is replaced in the finally of
        /// SendFileAsync, so a wait left pending by a timeout cannot consume a later signal.
        /// </summary>
        private AsyncAutoResetEvent Response { get; set; }
        /// <summary>
        /// Collects reply bytes across several received chunks. Each step takes the whole contents
        /// with TakeAll and treats them as one reply.
        /// </summary>
        private LockingList<byte> ReceivedBytes { get; set; }
        /// <summary>
        /// Used as the divisor in SendFileContent, so it must be greater than zero.
        /// </summary>
        private int PacketSize { get; set; }

        /// <summary>
        /// The three timeouts are passed to Task.Delay, so they are in milliseconds.
        /// </summary>
        private int VersionResponseTimeout { get; set; }
        private int UploadRequestResponseTimeout { get; set; }
        private int ContentUploadResponseTimeout { get; set; }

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
        /// Runs SendFileAsync on the thread pool and blocks on Result. Its awaits therefore do not
        /// resume on the caller's synchronization context. The AggregateException that Result wraps
        /// around a failure is unwrapped, and its first inner exception is rethrown.
        /// </summary>
        public ResultType SendFile(string fileName, InstallType installType, bool doResetAfterUpload, byte[] fileContent = null, Action<string, int, int> progressCallback = null)
        {
            try
            {
                using (var sendTask = Task.Run(async () => await SendFileAsync(fileName, installType, doResetAfterUpload, fileContent, progressCallback)))
                {
                    return sendTask.Result;
                }
            }
            catch (AggregateException ae)
            {
                throw ae.InnerExceptions[0];
            }
        }

        public async Task<ResultType> SendFileAsync(string fileFullName, InstallType installType, bool doResetAfterUpload, byte[] fileContent = null, Action<string, int, int> progressCallback = null)
        {
            // A no-op default lets every later progress report call the delegate without a null
            // check.
            if (progressCallback == null)
                progressCallback = (status, cur, total) => { /* do nothing */ };

            // When fileContent is supplied the disk is never read. fileFullName is then used only
            // to build the file name sent in the DLD request.
            if (fileContent == null)
            {
                if (!File.Exists(fileFullName))
                    return new ResultType { Code = CommandStatusType.InvalidRequest, Message = string.Format("The file '{0}' not found", fileFullName) };

                try
                {
                    // A read failure comes back as an InternalFailure result instead of an
                    // exception.
                    fileContent = await Task.Run(() => File.ReadAllBytes(fileFullName));
                }
                catch (Exception ex)
                {
                    return new ResultType { Code = CommandStatusType.InternalFailure, Message = string.Format("Failed to read the file '{1}' from the disk. {0}", ex.Message, fileFullName) };
                }
            }

            try
            {
                // An existing connection is reused. A failed Connect or an exception both return
                // LostConnection before any command is sent.
                if (!Comm.IsConnected)
                {
                    var connResult = Comm.Connect();
                    if (connResult.Status != DeviceConnectionStatusType.Connected)
                        return new ResultType { Code = CommandStatusType.LostConnection, Message =  "Failed to connect. " + connResult.ErrorMessage};
                }
                // Discards bytes that are already pending before the handler is attached, so stale
                // data cannot be mistaken for the handshake reply.
                Comm.ClearReceivedData(int.MaxValue);
            }
            catch (Exception e)
            {
                return new ResultType { Code = CommandStatusType.LostConnection, Message = "Failed to connect. " + e.Message };
            }

            try
            {
                // From here on, the finally block detaches this handler on every exit path.
                Comm.DataReceived += OnResponseReceived;

                progressCallback("Handshake", 0, 0);
                var getVersionResult = await GetNetLoaderVersion();
                if (getVersionResult.Result.IsNotCompleted)
                    return getVersionResult.Result;

                progressCallback("Initializing", 0, 0);
                // FileInfo.Name keeps only the last path component. For example,
                // "C:\apps\.myapp.out" becomes ".myapp.out".
                var uploadRequestResult = await SendFileUploadRequest(new FileInfo(fileFullName).Name, fileContent.Length, installType);
                if (uploadRequestResult.Result.IsNotCompleted)
                    return uploadRequestResult.Result;

                var uploadResult = await SendFileContent(fileContent, PacketSize, progressCallback);
                if (uploadResult.Result.IsNotCompleted)
                    return uploadResult.Result;

                // With a reset requested, success is returned once RST: is sent. No reply to the
                // reset is awaited or checked.
                if (!doResetAfterUpload)
                    return ResultType.Completed;

                progressCallback("Reboot", 100, 100);
                await SendReset();
                return ResultType.Completed;
            }
            finally
            {
                // This runs on every return path, including early failures. It detaches the
                // handler, drops leftover bytes, clears any pending signal and replaces the event
                // so a waiter left behind by a timeout cannot take a later signal, and the next
                // upload starts clean.
                Comm.DataReceived -= OnResponseReceived;
                Comm.ClearReceivedData(int.MaxValue);
                // ToArray forces the drain, so the leftover bytes are simply discarded.
                ReceivedBytes.TakeAll().ToArray();
                Response.Reset();
                Response = new AsyncAutoResetEvent("NetLoaderProtocol.Response", Log);
            }
        }

        /// <summary>
        /// Sends "VER:" and expects a reply of dot-separated integers ending in a zero byte. For
        /// example, the bytes "1.2.3\0" yield "1.2.3".
        /// </summary>
        private async Task<StringResponse> GetNetLoaderVersion()
        {
            try
            {
                int versionData;
                await Task.Run(() => Comm.SendData(System.Text.Encoding.ASCII.GetBytes("VER:")));

                // WaitAsync is wrapped in a task so it can race Task.Delay. On a timeout that wait
                // stays pending.
                var waitForResponse = Task.Run(async () => await Response.WaitAsync());
                if (await Task.WhenAny(waitForResponse, Task.Delay(VersionResponseTimeout)) != waitForResponse)
                    return new StringResponse(CommandStatusType.NoResponse, "The device NetLoader protocol is not detected.");

                var responseData = ReceivedBytes.TakeAll().ToArray();
                if (responseData.Length == 0)
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device NetLoader protocol is not detected, zero bytes response.");

                // This exact three-byte reply is reported as the protocol being switched off. It
                // is checked before the terminator test because it ends in 0x15, not zero.
                if (responseData.SequenceEqual(new byte[] { 0x00, 0x01, 0x15 }))
                    return new StringResponse(CommandStatusType.InvalidResponse, "The NetLoader protocol is off, please enter to the device admin panel and turn it on.");

                if (responseData[responseData.Length-1] != '\0')
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device NetLoader protocol is not detected, invalid response format.");

                var responseString = System.Text.Encoding.ASCII.GetString(responseData, 0, responseData.Length - 1);
                // Every part must parse as an int, and the parsed value is discarded. "1..2" fails
                // on its empty part, and a bare "\0" reply fails because splitting "" gives one
                // empty part.
                if (responseString.Split('.').Any(ver => !int.TryParse(ver, out versionData)))
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device NetLoader protocol is not detected, invalid version number.");

                return new StringResponse(responseString);
            }
            finally
            {
            }
        }
        
        /*
        * To initialize session with NetLoader we must
        * send this command (file transfer request) to NetLoader
        * using the following command:
        * 
        * 
        * DLD:<Filename>{0}<Filesize>{0}<Chmodparms>{0}<4-byte string usr1>{0}<7-byte string users>{0}<ReflashUploadType>{0}
        * 
        * <Filename> = name of file , or with a folder
                     For non OS upload (User applications only) 
                     the dot '.' must precede the file name.
                     E.g. '.myapp.out'
         
        * <Filesize> = Total size of file to be upload in bytes
        * <Chmodparms> = This is out-of-date but left for legacy reasons. No special need to change.
        * <4-byte string usr1> = This is an owner group string for the stored files. May be empty but 
                                must keep the {0}.
        * <7-byte string users ... etc> = The user group for the stored files. May be empty but 
                                          must keep the {0}.
        * <ReflashUploadType> = 'F' for Fullsync or 'P' for Partialsync installation type
        * Messages to not need any end of line character.
        */
        private async Task<StringResponse> SendFileUploadRequest(string fileName, int fileLength, InstallType installType)
        {
            try
            {
                // Keeps only the text after the last backslash. Forward slashes are left in place.
                int splitIdx = fileName.LastIndexOf('\\');
                if (splitIdx != -1)
                    fileName = fileName.Substring(splitIdx + 1);

                // Each field is followed by a zero byte, since C# "\0644" is a zero byte and then
                // "644". For example, ".myapp.out" with 1000 bytes and Partial sends
                // "DLD:.myapp.out\01000\0644\0usr1\0users\0P\0".
                await Task.Run(() => Comm.SendData(System.Text.Encoding.ASCII.GetBytes(
                    string.Format("DLD:{0}\0{1}\0644\0usr1\0users\0{2}\0", 
                                    fileName, fileLength, installType == InstallType.Partial ? "P" : "F"))));

                var waitForResponse = Task.Run(async () => await Response.WaitAsync());
                if (await Task.WhenAny(waitForResponse,Task.Delay(UploadRequestResponseTimeout)) != waitForResponse)
                    return new StringResponse(CommandStatusType.NoResponse, "The device did not respond to the attempt to upload the file header.");

                var responseData = ReceivedBytes.TakeAll().ToArray();
                if (responseData.Length==0)
                    return new StringResponse(CommandStatusType.InvalidResponse, "The file upload request failed, zero bytes response.");

                if (responseData[responseData.Length - 1] != '\0')
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device returned an invalid response to the file uploading request.");

                // Strip the null character at the end
                var responseString = System.Text.Encoding.ASCII.GetString(responseData, 0, responseData.Length - 1);

                // The reply must be exactly "OK". Any other text is returned as Rejected, with
                // that text in the message.
                if(responseString != "OK")
                    return new StringResponse(CommandStatusType.Rejected,string.Format("The file upload request have failed with the code {0}.", responseString));

                return new StringResponse(responseString);
            }
            finally
            {
            }
        }

        /*
        * Send the file (as binary data) to the device. Data is send as-is,
        * no transformations or protocol confirmation applied.
        *
        * Once all file has been uploaded device responds with
        * "DNLD_DONE" when the file installation on Device has finished,
        * or with "DNLD_RBOOT" prior to Device restarting.
        */ 
        private async Task<StringResponse> SendFileContent(byte[] fileContent, int packetSize, Action<string, int, int> progressCallback)
        {
            try
            {
                int fileLength = fileContent.Length;
                // Rounds up to whole packets. For example, 1000 bytes with 256-byte packets gives
                // 3 full packets plus one of 232 bytes, so 4 in total.
                int packetsCount = fileLength / packetSize;

                if ((fileLength % packetSize) != 0)
                    packetsCount++;

                progressCallback("Uploading", 0, fileLength);

                int sentBytesCount = 0;
                for (int packetIdx = 0; packetIdx < packetsCount; packetIdx++)
                {
                    int packetOffset = packetSize * packetIdx;
                    int size = fileLength - packetOffset;
                    // Only the last packet can be shorter than packetSize.
                    int currentPacketSize = size >= packetSize ? packetSize : size;

                    byte[] packetData = fileContent.SubArray(packetOffset, currentPacketSize);
                    await Task.Run(() => Comm.SendData(packetData));
                    
                    sentBytesCount += currentPacketSize;
                    // A signal that arrives before the last byte is sent means the device answered
                    // early, which is treated as a rejection. Reset clears the signal, and the
                    // buffered reply bytes are left for the finally in SendFileAsync to drop. A
                    // signal that arrives with the last packet is kept, so the wait below
                    // completes at once.
                    if (Response.IsSignaled)
                    {
                        if (sentBytesCount != fileLength)
                        {
                            Response.Reset();
                            return new StringResponse(CommandStatusType.Rejected, "Device returned the upload error");
                        }
                    }
                    
                    progressCallback("Uploading", sentBytesCount, fileLength);
                }

                progressCallback("Installing", 100, 100);

                // Waits for the final installation reply, which may take longer than the earlier
                // steps, using ContentUploadResponseTimeout.
                var waitForResponse = Task.Run(async () => await Response.WaitAsync());
                if (await Task.WhenAny(waitForResponse, Task.Delay(ContentUploadResponseTimeout)) != waitForResponse)
                    return new StringResponse(CommandStatusType.NoResponse, "The device did not respond to the attempt to upload the file header.");

                var responseData = ReceivedBytes.TakeAll().ToArray();
                if (responseData.Length == 0)
                    return new StringResponse(CommandStatusType.InvalidResponse, "The file content uploading failed, zero bytes response.");

                if (responseData[responseData.Length - 1] != '\0')
                    return new StringResponse(CommandStatusType.InvalidResponse, "The device returned an invalid response to the file uploading request.");

                var resultString = System.Text.Encoding.ASCII.GetString(responseData, 0, responseData.Length - 1);
                // Both replies count as success. "DNLD_RBOOT" only adds ". Rebooting" to the
                // progress message, while the returned text tells the two apart.
                if (resultString == "DNLD_DONE" || resultString == "DNLD_RBOOT")
                {
                    string message = "Success. Uploaded and Installed";
                    if (resultString == "DNLD_RBOOT")
                        message += ". Rebooting";

                    progressCallback(message, 100, 100);
                    return new StringResponse(resultString);
                }

                progressCallback("Upload failed",0,0);
                return new StringResponse(CommandStatusType.Rejected,"The file upload have failed");
            }
            finally
            {
            }
        }


        /*
        * After the upload the device is rebooted by the RST: command.
        */
        private async Task SendReset()
        {
            try
            {
                // Sends the command only. Nothing waits for a reply, so its outcome is never
                // checked.
                await Task.Run(() => Comm.SendData(System.Text.Encoding.ASCII.GetBytes("RST:")));
            }
            finally
            {
            }
        }

        private void OnResponseReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                // The payload is cast to a byte array and appended before the terminator test, so
                // bytes from chunks that do not end a reply stay buffered for the next signal.
                var receivedData = (byte[])e.ReceivedData;
                ReceivedBytes.AddRange(receivedData);
                Comm.ClearReceivedData(receivedData.Length);
                // The signal is set only once a chunk ends with a reply terminator, so a reply
                // split over several chunks wakes the reader only when it is complete.
                if (receivedData.Length > 0 && (receivedData[receivedData.Length - 1] == 0x00 || receivedData[receivedData.Length - 1] == 0x15))
                    Response.Set();
            }
            finally
            {
            }
        }
    }
}
