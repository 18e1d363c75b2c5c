/*
 * Supplies the form, file, clock and variable commands, and the response handlers that other parts
 * of PrilaRoApi pass to ProcessCommand. DisplayFormAsync sends one XBATCH and, when a response is
 * wanted, waits on a TaskCompletionSource kept in _formEventWait. That wait is completed by an
 * unsolicited XEVT message or by CancelFormEventWait. Each response handler runs inside
 * HandleResponse, which adds a typed response to the command and finalizes it with Completed or
 * with the failure's code; the callers then read that last response. Synchronous wrappers run the
 * async method on the thread pool and rethrow its first inner exception. PrilaRoExtensions
 * provides the tag lookup and merge, padding and response-joining helpers the pieces share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using NorlaZa;

namespace PrilaRo.DeviceApi
{
    /// <summary>
    /// The members the other pieces of PrilaRoApi call: forms, file storage, the response handlers
    /// of the commands they send, and the small types their calls name.
    /// </summary>
    public partial class PrilaRoApi
    {
        /// <summary>
        /// Signature box coordinates, in pixels.
        /// </summary>
        public class Box
        {
            public int StartX { get; set; }
            public int StartY { get; set; }
            public int EndX { get; set; }
            public int EndY { get; set; }
        }

        /// <summary>
        /// S00 screen directives sent as their digit.
        /// </summary>
        public static class ScreenDirectiveType
        {
            public const string SECURITY_LEVEL_2 = "2";
        }

        /// <summary>
        /// S00 EMV fallback modes sent as their digit.
        /// </summary>
        public static class EmvFallbackModeType
        {
            public const string Normal = "0";
        }

        /// <summary>
        /// How a form command shows its form: through the XPI application or the form agent.
        /// </summary>
        public enum FormsPresentationModeType
        {
            Forms = 0,
            Xpi = 1
        }

        /// <summary>
        /// The wait of a form shown with a response type, ended by the form's event or a cancel.
        /// </summary>
        private TaskCompletionSource<FormEventData> _formEventWait;

        #region Forms

        /// <summary>
        /// Runs the async form on the thread pool and blocks for its result. The first inner
        /// exception is rethrown, so callers see the original exception type instead of an
        /// AggregateException.
        /// </summary>
        public FormEventData DisplayForm(string formName, bool disableFormAfterOneEvent, FormResponseType responseType, params FormProperty[] properties)
        {
            try
            {
                using (var task = Task.Run(async () => await DisplayFormAsync(formName, disableFormAfterOneEvent, responseType, properties)))
                    return task.Result;
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Initialises the form, sets its properties and shows it in one batch. With a response
        /// type other than None it then waits for the customer's first event on the form.
        /// </summary>
        public async Task<FormEventData> DisplayFormAsync(string formName, bool disableFormAfterOneEvent, FormResponseType responseType, params FormProperty[] properties)
        {
            // FormName comes first, followed by five parameters for each property.
            var param = new List<Parameter> { new Parameter("FormName", formName) };
            AddProperties(properties, param);

            // With response type None there is no wait and no event subscription.
            var formEvent = responseType == FormResponseType.None ? null : new TaskCompletionSource<FormEventData>();
            // Ignores every unsolicited message that is not an XEVT template. TrySetResult ignores
            // later events, and any event that arrives after a cancel.
            ResponseMessageHandler onEvent = (sender, ea) =>
            {
                if (ea.ResponseMessage is MessageTemplate template && template.Id == "XEVT")
                    formEvent.TrySetResult(GetFormEventData(template.RootNode));
            };
            if (formEvent != null)
            {
                // Stored so that CancelFormEventWait can end the wait. A later form call replaces
                // it, so only the latest wait can be cancelled.
                _formEventWait = formEvent;
                // Subscribed before the batch is sent, so an event arriving right after the batch
                // is not missed.
                CmdQueue.UnsolicitedMessage += onEvent;
            }
            try
            {
                // OnXbatchResponse stores the BatchCommandResponse that PrepareBatchResponse
                // checks.
                var cmd = await ProcessCommand("DisplayFormAsync", "XBATCH", OnXbatchResponse, false, 0, null, param.ToArray()).ConfigureAwait(false);
                var batch = PrepareBatchResponse(cmd);
                // A failed batch returns without waiting, even when a response was asked for.
                // ControlData then carries the batch's per-command codes.
                if (formEvent == null || batch.Item1.IsNotCompleted)
                    return new FormEventData { Result = batch.Item1, FormName = formName, ControlData = batch.Item2 };
                // No timeout applies here: the wait ends with the form's event or with a cancel.
                return await formEvent.Task.ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, failure and cancel alike, so no handler stays subscribed after
                // the call.
                if (formEvent != null)
                {
                    CmdQueue.UnsolicitedMessage -= onEvent;
                    _formEventWait = null;
                }
            }
        }

        /// <summary>
        /// Ends a wait for a form event, as a cancel does.
        /// </summary>
        private void CancelFormEventWait(string message)
        {
            // Does nothing when no form is waiting. If the event has already arrived, TrySetResult
            // keeps the event.
            _formEventWait?.TrySetResult(new FormEventData { Result = new ResultType { Code = CommandStatusType.Cancelled, Message = message } });
        }

        /// <summary>
        /// One batch command a property: XSPV sets a value, XATT adds text to a text box and XCTT
        /// clears it.
        /// </summary>
        private static void AddProperties(FormProperty[] properties, List<Parameter> param)
        {
            // A null array adds no parameters.
            foreach (var property in properties ?? new FormProperty[0])
            {
                // AddTextboxText maps to XATT and ClearTextboxText to XCTT; every other action,
                // SetPropValue included, is sent as XSPV.
                param.Add(new Parameter("PropertyCommand", property.ControlAction == FormControlAction.AddTextboxText ? "XATT" :
                    property.ControlAction == FormControlAction.ClearTextboxText ? "XCTT" : "XSPV"));
                param.Add(new Parameter("PropertyControlId", property.ControlId));
                // The property name and type are sent as their numeric enum values, written with
                // the invariant culture.
                param.Add(new Parameter("PropertyName", ((int)property.Name).ToString(CultureInfo.InvariantCulture)));
                param.Add(new Parameter("PropertyType", ((int)property.OfType).ToString(CultureInfo.InvariantCulture)));
                // A null value is sent as an empty string.
                param.Add(new Parameter("PropertyValue", property.Value ?? ""));
            }
        }

        /// <summary>
        /// The batch's result and its per-command codes as text.
        /// </summary>
        private Tuple<ResultType, string> PrepareBatchResponse(ICommand cmd)
        {
            // A failed command passes its result through with null text.
            if (cmd.Result.IsNotCompleted)
                return new Tuple<ResultType, string>(cmd.Result, null);
            // A missing or unsuccessful batch response becomes Rejected, and the batch's text is
            // appended to the message. String concatenation writes nothing for a null batch.
            var batch = cmd.GetLastResponse<BatchCommandResponse>();
            if (batch == null || !batch.IsSuccess)
                return new Tuple<ResultType, string>(new ResultType { Code = CommandStatusType.Rejected, Message = "The form batch was rejected." + batch }, batch?.ToString());
            return new Tuple<ResultType, string>(cmd.Result, batch.ToString());
        }

        /// <summary>
        /// A session that passes each form event the device sends (a touch, a signature whole
        /// after its last S02 packet) to the callback until disposed.
        /// </summary>
        public ResponseSession CreateFormSession(Action<DeviceFormReply> deviceFormReplyCallback)
        {
            // The returned session stays active until it is disposed; each reply goes to the
            // callback as a DeviceFormReply.
            return new FormSession(this, deviceFormReplyCallback);
        }

        /// <summary>
        /// The base session hands each message to ProcessMessage; a null return means the message
        /// produces no callback.
        /// </summary>
        private class FormSession : ResponseSession
        {
            private readonly PrilaRoApi _api;
            /// <summary>
            /// Collects S02 packets across messages until the last one. Each session has its own
            /// buffer.
            /// </summary>
            private readonly List<byte> _signature = new List<byte>();

            public FormSession(PrilaRoApi api, Action<DeviceFormReply> callback)
                : base(api.CmdQueue, reply => callback((DeviceFormReply)reply), api.Log)
            {
                _api = api;
            }

            protected override object ProcessMessage(MessageTemplate respData)
            {
                if (respData.Id == "S02")
                {
                    // A packet without Data adds nothing, but it still counts towards the More
                    // check.
                    _signature.AddRange(respData.RootNode.GetVariableNodeValueRef<byte[]>("Data", false) ?? new byte[0]);
                    // Any More value other than "N", including a missing one, keeps collecting.
                    // For example, packets marked Y, Y and N produce one reply after the third,
                    // with all three packets' bytes joined.
                    if (respData.RootNode.GetVariableNodeValueRef<string>("More") != "N")
                        return null;
                    var signature = System.Text.Encoding.ASCII.GetString(_signature.ToArray());
                    // Cleared so that the next signature starts from an empty buffer.
                    _signature.Clear();
                    return new DeviceFormReply { responsecode = "0", response = "SUCCESS", description = "Signature", Signature = signature };
                }
                // Messages other than S02 and XEVT are ignored.
                if (respData.Id != "XEVT")
                    return null;
                var formEvent = _api.GetFormEventData(respData.RootNode);
                // A non-numeric ControlId leaves ExitCode at 0.
                int.TryParse(formEvent.ControlId, out var exitCode);
                // The button state and the input state both carry the same control id and data, so
                // a callback can read either one.
                return new DeviceFormReply
                {
                    responsecode = "0",
                    response = "SUCCESS",
                    description = formEvent.ToString(),
                    ExitType = formEvent.ControlType,
                    ExitCode = exitCode,
                    ButtonStates = new[] { new FormButtonState { Id = formEvent.ControlId, Checked = formEvent.ControlData } },
                    InputStates = new[] { new FormInputState { InputId = formEvent.ControlId, Text = formEvent.ControlData } }
                };
            }
        }

        #endregion

        #region Files and clock

        /// <summary>
        /// Stores the file on the terminal in SFL packets of packetSize bytes, reporting the bytes
        /// sent after each.
        /// </summary>
        public ResultType StoreFile(string fileName, byte[] fileContent, bool isOverwrite, int packetSize, Action<int, int> progressCallback = null)
        {
            // Blocks on the async upload on the thread pool and rethrows its first inner
            // exception.
            try
            {
                using (var task = Task.Run(async () => await StoreFileAsync(fileName, fileContent, isOverwrite, packetSize, progressCallback)))
                    return task.Result;
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        public async Task<ResultType> StoreFileAsync(string fileName, byte[] fileContent, bool isOverwrite, int packetSize, Action<int, int> progressCallback = null)
        {
            // A null file counts as empty. Because the loop is a do-while, an empty file still
            // sends one SFL packet with no data and TotalSize 0.
            var content = fileContent ?? new byte[0];
            var offset = 0;
            do
            {
                var packet = content.Skip(offset).Take(packetSize).ToArray();
                // Overwrite is sent as "1" only with the first packet, and only when isOverwrite
                // is set; later packets carry "0" and their Offset.
                var cmd = await ProcessCommand("StoreFileAsync", "SFL", OnSflResponse, false, 0, null,
                    new Parameter("FileName", fileName),
                    new Parameter("Overwrite", isOverwrite && offset == 0 ? "1" : "0"),
                    new Parameter("Offset", offset),
                    new Parameter("TotalSize", content.Length),
                    new Parameter("Data", packet)).ConfigureAwait(false);
                // A failed packet stops the upload and returns its result; no progress is reported
                // for it.
                if (cmd.Result.IsNotCompleted)
                    return cmd.Result;
                offset += packet.Length;
                // Reports the bytes sent so far against the total. For example, 1000 bytes in
                // 480-byte packets report (480, 1000), (960, 1000) and (1000, 1000).
                progressCallback?.Invoke(offset, content.Length);
            }
            while (offset < content.Length);
            return ResultType.Completed;
        }

        public async Task<ResultType> SetDateTimeAsync(DateTime newDateTime)
        {
            // No response handler is given, so the result is whatever the command queue finalizes.
            var cmd = await ProcessCommand("SetDateTimeAsync", "XSDT", null, false, 0, null, new Parameter("DateTime", newDateTime)).ConfigureAwait(false);
            return cmd.Result;
        }

        /// <summary>
        /// Reads the XPI variables of the name (file;key) as name/value pairs.
        /// </summary>
        public Tuple<ResultType, List<Parameter>> GetVariableXpi(string name)
        {
            try
            {
                using (var task = Task.Run(async () =>
                {
                    // No handler is given; the reply is read from the command's response
                    // afterwards.
                    var cmd = await ProcessCommand("GetVariableXpi", "XGPV", null, false, 0, null, new Parameter("Name", name));
                    if (cmd.Result.IsNotCompleted)
                        return new Tuple<ResultType, List<Parameter>>(cmd.Result, new List<Parameter>());
                    var template = GetMessageTemplateFromResponse(cmd, out _);
                    // A RetVal of "0" means the name matched nothing, and it becomes Rejected with
                    // an empty list.
                    if (template.RootNode.GetVariableNodeValueRef<string>("RetVal") == "0")
                        return new Tuple<ResultType, List<Parameter>>(new ResultType { Code = CommandStatusType.Rejected, Message = $"No variable '{name}'." }, new List<Parameter>());
                    // Each "Parameter" node of the reply becomes one name/value pair.
                    return new Tuple<ResultType, List<Parameter>>(cmd.Result, template.RootNode.GetParamsList("Parameter"));
                }))
                    return task.Result;
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        #endregion

        /// <summary>
        /// The overload of the prompts: waits for the response to the command, with the commands
        /// that cancel it. The queue ends a command at its first response, and a batch answers in
        /// one message, so waitForAllResponses needs no wait of its own.
        /// </summary>
        private Task<ICommand> ProcessCommand(string caller, string commandName, EventHandler responseEventHandler, bool waitForAllResponses, int? timeoutDelayAfterXpiResult,
            IEnumerable<ICommand> commands, params Parameter[] parameters)
        {
            // Always passes false for waitForAllResponses. A null delay is sent as 0, and null
            // entries in the cancelling commands are removed; a null commands list stays null.
            return ProcessCommand(caller, commandName, responseEventHandler, false, timeoutDelayAfterXpiResult ?? 0, commands?.Where(command => command != null).ToArray(), parameters);
        }

        #region Responses

        /// <summary>
        /// Runs a response handler's body: a ResultException or any other failure finalizes the
        /// command with its code, after adding the failure's response if one is given.
        /// </summary>
        private void HandleResponse(object sender, string caller, Action<MessageTemplate, ICommand> handle, Func<ResultType, object> failedResponse = null)
        {
            // Remains null if reading the template fails; such a failure can only be logged,
            // because there is no command to finalize.
            ICommand command = null;
            try
            {
                var template = GetMessageTemplateFromResponse(sender, out command);
                handle(template, command);
                // A handler may already have finalized the command with a failure code, and that
                // code is kept. Otherwise the command ends as Completed.
                if (!command.IsFinalized)
                    command.SetFinalized(CommandStatusType.Completed);
            }
            catch (Exception e)
            {
                // An exception that is not a ResultException becomes InternalFailure with its
                // message.
                var exp = e as ResultException ?? new ResultException(CommandStatusType.InternalFailure, e.Message);
                if (command == null)
                {
                    Log.Write($"PrilaRoApi.{caller}: Error. " + exp);
                    return;
                }
                // The failure response is added before finalizing, so a caller reading the last
                // response gets a typed object that carries the error.
                if (failedResponse != null)
                    command.AddResponse(failedResponse(exp.Result), true);
                command.SetFinalized(exp.Code, exp.Message);
            }
        }

        /// <summary>
        /// "02" becomes a Cancelled timeout and "03" a Cancelled customer cancel; every other code
        /// becomes Rejected with the code in the message. For example, ("05", "The menu") gives
        /// Rejected "The menu failed, code '05'."
        /// </summary>
        private static ResultException CustomerResult(string code, string what)
        {
            return code == "02" ? new ResultException(CommandStatusType.Cancelled, what + " timed out.")
                : code == "03" ? new ResultException(CommandStatusType.Cancelled, "Customer pressed cancel.")
                : new ResultException(CommandStatusType.Rejected, $"{what} failed, code '{code}'.");
        }

        private void OnDisplayMenuResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnDisplayMenuResponse), (template, command) =>
        {
            // The key pressed: 10 to 13 are the four choices (F1 to F4).
            var key = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            // The key is compared as text, ordinally. For example, "12" is accepted, while "03"
            // sorts below "10" and goes through CustomerResult as a cancel.
            if (string.Compare(key, "10", StringComparison.Ordinal) < 0 || string.Compare(key, "13", StringComparison.Ordinal) > 0)
                throw CustomerResult(key, "The menu");
            command.AddResponse(new StandardResponse { Result = ResultType.Completed, ResponseCode = key }, true);
        }, result => new StandardResponse { Result = result });

        /// <summary>
        /// Stores the whole reply as a BatchCommandResponse, which PrepareBatchResponse checks for
        /// success.
        /// </summary>
        private void OnXbatchResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnXbatchResponse),
            (template, command) => command.AddResponse(new BatchCommandResponse(template.RootNode), true));

        private void OnSignatureDataReceived(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnSignatureDataReceived), (template, command) =>
        {
            // A missing or non-numeric TotalBytes or BytesPerPacket makes int.Parse throw, and
            // HandleResponse turns that into InternalFailure.
            var total = int.Parse(template.RootNode.GetVariableNodeValueRef<string>("TotalBytes"), CultureInfo.InvariantCulture);
            // The response is added before the zero check. With a total of 0 the command is
            // finalized as Cancelled, even though its last response reads Completed.
            command.AddResponse(new SignatureResponse
            {
                Result = ResultType.Completed,
                TotalBytes = total,
                BytesPerPacket = int.Parse(template.RootNode.GetVariableNodeValueRef<string>("BytesPerPacket"), CultureInfo.InvariantCulture),
                SignatureFormat = template.RootNode.GetVariableNodeValueRef<string>("SignatureFormat")
            }, true);
            // The signature itself follows in S02 packets, after this command ends.
            if (total == 0)
                throw new ResultException(CommandStatusType.Cancelled, "No signature was captured.");
        });

        /// <summary>
        /// C31 (and the answer to U00): the card's data as TLV.
        /// </summary>
        private void OnC30Response(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnC30Response), (template, command) =>
        {
            // C31 codes are mapped to a card read result and a message through the ResultCodes
            // tables.
            var code = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            var cardRead = ResultCodes.GetCardEntryResultC31(code);
            var tags = template.RootNode.GetTlvParamsList("TlvTag");
            // The card entry is added even on failure, so its tags and read result stay available.
            command.AddResponse(CardEntry(cardRead, tags, ResultCodes.GetMessageC31(code)), true);
            // On failure the command ends with CustomerResult's code and the C31 message; for
            // example, "03" gives Cancelled. HandleResponse then leaves that code in place.
            if (cardRead != CardReadResultType.Success)
                command.SetFinalized(CustomerResult(code, "The card read").Code, ResultCodes.GetMessageC31(code));
        }, result => new CardEntryResult { Result = result, CardReadResult = CardReadResultType.Error });

        private void OnF30Response(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnF30Response), (template, command) =>
        {
            var code = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            var cardRead = ResultCodes.GetCardEntryResultF30(code);
            var data = template.RootNode.GetVariableNodeValueRef<byte[]>("Tags", false);
            // Tags arrive as raw TLV bytes. Missing data, or a parse that returns null, gives an
            // empty list.
            var tags = data != null ? Tlv.Parse(data) ?? new List<Parameter>() : new List<Parameter>();
            command.AddResponse(CardEntry(cardRead, tags, ResultCodes.GetMessageF30(code)), true);
            if (cardRead != CardReadResultType.Success)
                command.SetFinalized(CustomerResult(code, "The card read").Code, ResultCodes.GetMessageF30(code));
        }, result => new CardEntryResult { Result = result, CardReadResult = CardReadResultType.Error });

        /// <summary>
        /// A read other than Success becomes Rejected with the given message.
        /// </summary>
        private static CardEntryResult CardEntry(CardReadResultType cardRead, List<Parameter> tags, string message)
        {
            return new CardEntryResult
            {
                Result = cardRead == CardReadResultType.Success ? ResultType.Completed : new ResultType { Code = CommandStatusType.Rejected, Message = message },
                CardReadResult = cardRead,
                ResponseList = tags,
                SelectedAid = tags.GetTagValue<byte[]>("4F")?.ToHex() ?? tags.GetTagValue<byte[]>("84")?.ToHex()
            };
        }

        private void OnC36Response(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnC36Response), (template, command) =>
        {
            var code = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            // Any code other than "00" is rejected with the C31 message table.
            if (code != "00")
                throw new ResultException(CommandStatusType.Rejected, ResultCodes.GetMessageC31(code));
            // The tags are added as a tuple with a Completed result, which the caller reads back
            // as the last response.
            command.AddResponse(new Tuple<ResultType, List<Parameter>>(ResultType.Completed, template.RootNode.GetTlvParamsList("TlvTag")), true);
        });

        private void OnGetEncryptedDataResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnGetEncryptedDataResponse), (template, command) =>
        {
            // 00 data encrypted, 99 no encryption on the terminal, 98 no data keys.
            var code = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            // "99" is accepted as an unencrypted result; every code other than "00" and "99" is
            // rejected.
            if (code != "00" && code != "99")
                throw new ResultException(CommandStatusType.Rejected, $"Encrypted data unavailable, code '{code}'.");
            // Code "00" marks the blob as VSP-encrypted, and "99" marks it as unencrypted.
            command.AddResponse(new EncryptedData
            {
                Result = ResultType.Completed,
                ResponseCode = code,
                KeyId = template.RootNode.GetVariableNodeValueRef<string>("KeyId"),
                Encryption = code == "00" ? EncryptionType.VSP : EncryptionType.NoEncryption,
                ReturnedDataType = EncryptionDataType.TrackData,
                Blob1 = template.RootNode.GetVariableNodeValueRef<string>("Blob1"),
                IsBlobContainEncryptedData = code == "00"
            }, true);
        }, result => new EncryptedData { Result = result });

        private void OnAcceptAndEncryptPinResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnAcceptAndEncryptPinResponse), (template, command) =>
        {
            var code = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            // A code made only of zeros means success. Otherwise the text from index 3 on is read
            // as the customer code; for example, "00003" gives "03", a Cancelled customer cancel.
            // A code shorter than three characters makes Substring throw, which HandleResponse
            // reports as InternalFailure.
            if (code.Trim('0').Length != 0)
                throw CustomerResult(code.Substring(3), "The PIN entry");
            command.AddResponse(new EncryptedPinData
            {
                Result = ResultType.Completed,
                PinKsn = template.RootNode.GetVariableNodeValueRef<string>("PinKsn").Trim(),
                PinBlock = template.RootNode.GetVariableNodeValueRef<string>("PinBlock").Trim()
            }, true);
        }, result => new EncryptedPinData { Result = result });

        private void OnGetKeyedDataFormsResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnGetKeyedDataFormsResponse), (template, command) =>
        {
            // Any RetVal other than "1" counts as entry not completed and becomes Cancelled.
            if (template.RootNode.GetVariableNodeValueRef<string>("RetVal") != "1")
                throw new ResultException(CommandStatusType.Cancelled, "The card data was not entered.");
            command.AddResponse(KeyedCard(template.RootNode), true);
        }, result => new KeyedData { Result = result });

        private void OnGetKeyedDataXpiResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnGetKeyedDataXpiResponse), (template, command) =>
        {
            var code = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            // Any code other than "00" goes through CustomerResult.
            if (code != "00")
                throw CustomerResult(code, "The card entry");
            command.AddResponse(KeyedCard(template.RootNode), true);
        }, result => new KeyedData { Result = result });

        /// <summary>
        /// A yyMM expiry becomes the last day of that month, for example the 30th for a 30-day
        /// month. A missing or unparsable expiry gives null. PAN and CVV are read as they stand.
        /// </summary>
        private static KeyedData KeyedCard(TemplateNode root)
        {
            return new KeyedData
            {
                Result = ResultType.Completed,
                PAN = root.GetVariableNodeValueRef<string>("PAN", false),
                ExpirationDate = DateTime.TryParseExact(root.GetVariableNodeValueRef<string>("ExpirationDate", false), "yyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
                    ? expiry.AddMonths(1).AddDays(-1) : (DateTime?)null,
                CVV = root.GetVariableNodeValueRef<string>("CVV", false)
            };
        }

        private void OnObtainCardTrackDataResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnObtainCardTrackDataResponse), (template, command) =>
        {
            var code = template.RootNode.GetVariableNodeValueRef<string>("ResponseCode");
            // Any code other than "00" goes through CustomerResult.
            if (code != "00")
                throw CustomerResult(code, "The card swipe");
            command.AddResponse(new CardTrackData
            {
                Result = ResultType.Completed,
                ResponseCode = code,
                Track1 = template.RootNode.GetVariableNodeValueRef<string>("Track1", false),
                Track2 = template.RootNode.GetVariableNodeValueRef<string>("Track2", false),
                Track3 = template.RootNode.GetVariableNodeValueRef<string>("Track3", false),
                SwipedIndicator = template.RootNode.GetVariableNodeValueRef<string>("SwipedIndicator", false),
                Tags = new List<Parameter>()
            }, true);
        }, result => new CardTrackData { Result = result });

        /// <summary>
        /// Stores the raw ResponseData bytes as the response. Passthrough reads these bytes back as
        /// the command's response data.
        /// </summary>
        private void OnPassthroughResponse(object sender, EventArgs ea) => HandleResponse(sender, nameof(OnPassthroughResponse),
            (template, command) => command.AddResponse(template.RootNode.GetVariableNodeValueRef<byte[]>("ResponseData"), true));

        #endregion
    }

    /// <summary>
    /// Helpers the PrilaRoApi pieces call on tag lists, bytes and commands.
    /// </summary>
    internal static class PrilaRoExtensions
    {
        /// <summary>
        /// The value of the first tag of the id (any case), or default when absent.
        /// </summary>
        public static T GetTagValue<T>(this List<Parameter> tags, string tagId) where T : class
        {
            // Matches the id ignoring case. A null list gives null, and so does a value that is
            // not of type T.
            return tags?.FirstOrDefault(tag => string.Equals(tag.Id, tagId, StringComparison.OrdinalIgnoreCase))?.Value as T;
        }

        /// <summary>
        /// The tags with those of other added; a tag in both takes other's value.
        /// </summary>
        public static List<Parameter> MergeParameters(this List<Parameter> tags, List<Parameter> other)
        {
            // Keeps the original tags in their order, drops those whose id also appears in other
            // (ignoring case), and appends all of other. For example, {5A, 9F02} merged with {5a,
            // 95} gives {9F02, 5a, 95}.
            var merged = tags.Where(tag => !other.Any(o => string.Equals(o.Id, tag.Id, StringComparison.OrdinalIgnoreCase))).ToList();
            merged.AddRange(other);
            return merged;
        }

        /// <summary>
        /// The bytes right-aligned in length bytes, the rest filled with padding.
        /// </summary>
        public static byte[] PadLeft(this byte[] data, byte padding, int length)
        {
            // An array that is already long enough is returned unchanged, without truncation. For
            // example, {1, 2} with padding 0 to length 4 gives {0, 0, 1, 2}.
            return data.Length >= length ? data : Enumerable.Repeat(padding, length - data.Length).Concat(data).ToArray();
        }

        /// <summary>
        /// The bytes of the node of this id in each response of the command, joined in order.
        /// </summary>
        public static byte[] JoinResponseData(this ICommand command, string nodeId)
        {
            // Responses that are not message templates are skipped. String values are joined as
            // ASCII bytes, and missing nodes or values of other types add nothing.
            return command.ResponseData.Select(response => response.Response as MessageTemplate).Where(template => template != null)
                .SelectMany(template =>
                {
                    var value = template.RootNode.GetVariableNodeValueRef<object>(nodeId, false);
                    return value as byte[] ?? (value is string text ? System.Text.Encoding.ASCII.GetBytes(text) : new byte[0]);
                }).ToArray();
        }
    }
}
