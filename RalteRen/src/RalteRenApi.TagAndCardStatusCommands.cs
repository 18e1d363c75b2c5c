using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using System.Linq;
using DeviceFramework.CommandProcessing;
using CommandProcessing = DeviceFramework.CommandProcessing;
using DeviceFramework.BinaryParser;
using System.Diagnostics;
using NorlaZa;

namespace RalteRen
{
    /// <summary>Class containing methods to handle Ingenico devices using the UPP communication standard protocol.</summary>
    public partial class RalteRenApi : DeviceBase
    {
        /// <summary>
        /// A single context is created with each API object and kept for its lifetime.
        /// WaitForCardRemoval waits on its CardRemovedEvent, so every card-removal wait on this
        /// instance watches the same event object.
        /// </summary>
        private TransactionContext TransactionContext { get; } = new TransactionContext();

        /// <summary>
        /// Maps a textual exit code from the device to ReadCardExitType. Several codes share one
        /// result, and anything not listed, including null, falls through to UnknownFailure instead
        /// of throwing. A new device code therefore needs its own case here to be told apart.
        /// </summary>
        private static ReadCardExitType GetReadCardExitType(string exitType)
        {
            switch (exitType)
            {
                case "APBLK": return ReadCardExitType.ApplicationBlocked;
                case "APNSL": return ReadCardExitType.UnknownFailure;
                case "ARRT": return ReadCardExitType.Timeout;
                case "ARSF": return ReadCardExitType.UnknownFailure;
                case "CABLK": return ReadCardExitType.CardBlocked;
                case "CAN": return ReadCardExitType.Cancelled;
                case "CDIV": return ReadCardExitType.CardDataInvalid;
                case "CDIVN": return ReadCardExitType.CardDataInvalid;
                case "CEXP": return ReadCardExitType.CardExpired;
                case "CNSUP": return ReadCardExitType.CandidatesListEmpty;
                case "CRPRE": return ReadCardExitType.CardRemoved;
                case "CRSF": return ReadCardExitType.UnknownFailure;
                case "FATAL": return ReadCardExitType.UnknownFailure;
                case "LGNSL": return ReadCardExitType.UnknownFailure;
                case "NOENCRYPT": return ReadCardExitType.EncryptionFailed;
                case "NOPINKEY": return ReadCardExitType.EncryptionFailed;
                case "PINNE": return ReadCardExitType.PinNotEntered;
                case "T2CF": return ReadCardExitType.Track2ConsistencyFailed;
                case "TPSF": return ReadCardExitType.UnknownFailure;
                case "UITMO": return ReadCardExitType.Timeout;
            }

            return ReadCardExitType.UnknownFailure;
        }

        /// <summary>
        /// Translates a two-character outcome code into ContactlessOutcome. Only the six listed
        /// strings are recognised; any other value, including null or an empty string, yields
        /// Unknown.
        /// </summary>
        private static ContactlessOutcome GetContactlessOutcome(string outcome)
        {
            switch (outcome)
            {
                case "01": return ContactlessOutcome.OfflineApproved;
                case "02": return ContactlessOutcome.OnlineApproved;
                case "03": return ContactlessOutcome.OnlineRequested;
                case "04": return ContactlessOutcome.NormalDecline;
                case "05": return ContactlessOutcome.TryAnotherInterface;
                case "06": return ContactlessOutcome.EnterPassCodeAndRetap;
            }

            return ContactlessOutcome.Unknown;
        }

        /// <summary>
        /// The suppression is needed because the switch deliberately leaves out some enum members
        /// and lets them reach the generic rejection at the end.
        /// </summary>
        [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
        private static ResultType ReadCardExitTypeToResultType(ReadCardExitType exitType, Locale locale)
        {
            switch (exitType)
            {
                case ReadCardExitType.GoodRead:
                    return ResultType.Completed;
                case ReadCardExitType.BadRead:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.BadCardRead };
                case ReadCardExitType.Cancelled:
                    return new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByCustomer };
                case ReadCardExitType.ButtonPressed:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.TransactionError + ". Button pressed" };
                case ReadCardExitType.BrandCtlsLimitExceeded:
                case ReadCardExitType.MaxCtlsLimitExceeded:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosCtlsTxnLimitExceeded };
                case ReadCardExitType.InvalidPrompt:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.TransactionError + ". Invalid prompt" };
                case ReadCardExitType.EncryptionFailed:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosEncryptionError };
                case ReadCardExitType.BadKeyCard:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosBadCard };
                case ReadCardExitType.InvalidRequest:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.TransactionError + ". Invalid request" };
                case ReadCardExitType.ApplicationBlocked:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosDeclinedAppBlocked };
                case ReadCardExitType.InvalidForm:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.TransactionError + ". Invalid form" };
                case ReadCardExitType.TryAnotherInterface:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.TryAnotherInterface };
                case ReadCardExitType.CandidatesListEmpty:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosCandidatesListEmpty };
                case ReadCardExitType.DisabledReader:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.TransactionError + ". Disabled reader" };
                case ReadCardExitType.CardBlocked:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosDeclinedAppBlocked };
                // Unlike every other non-success case, this one reports Completed, so callers
                // checking IsCompleted treat a skipped PIN as a successful read and can only tell
                // it apart by the message.
                case ReadCardExitType.PinNotEntered:
                    return new ResultType { Code = CommandStatusType.Completed, Message = "PIN not entered" };
                case ReadCardExitType.CardRemoved:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosCardRemoved };
                case ReadCardExitType.CardExpired:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosCardExpired };
                case ReadCardExitType.CardDataInvalid:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosBadCard };
                case ReadCardExitType.Timeout:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosTimeoutError };
                case ReadCardExitType.Track2ConsistencyFailed:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosBadCard };
            }

            // Exit types with no case above, such as UnknownFailure, Timeout-like codes not in the
            // switch or any added later, end up as a plain rejection with the generic transaction
            // error text.
            return new ResultType { Code = CommandStatusType.Rejected, Message = locale.TransactionError };
        }

        /// <summary>
        /// Blocking wrapper over GetTagDataAsync. Task.Run runs the async work on the thread pool,
        /// so waiting on Result does not depend on the caller's synchronization context to resume.
        /// </summary>
        public TagDataResponse GetTagData(TagDataCommandType cmdType, string[] tags, System.Threading.CancellationToken cancellationToken, TagDataFallbackType fallbackType = TagDataFallbackType.None)
        {
            TagDataResponse response;

            try
            {
                using (var task = Task.Run(async () => await GetTagDataAsync(cmdType, tags, cancellationToken, fallbackType)))
                {
                    response = task.Result;
                }
            }
            catch (AggregateException e)
            {
                // Task.Result wraps failures in AggregateException; rethrowing the first inner
                // exception gives callers the same exception type the async method raised.
                throw e.InnerExceptions[0];
            }

            return response;
        }

        /// <summary>
        /// Sends the get-data request built from the command type and tag list, then waits for
        /// OnGetTagDataResponse to finalize the command. The cancellation token is passed on to
        /// ProcessCommand, unlike the set-data path.
        /// </summary>
        public async Task<TagDataResponse> GetTagDataAsync(TagDataCommandType cmdType, string[] tags, System.Threading.CancellationToken cancellationToken, TagDataFallbackType fallbackType = TagDataFallbackType.None)
        {
            var execTime = new ExecutionTime();

            try
            {
                Log.WriteTrace("RalteRenApi.GetTagDataAsync: Starting.");

                // The command-type parameter always comes first, before any tag identifiers are
                // appended.
                var parameters = new List<Parameter>
                {
                    new Parameter("P33_10_REQ_COMMAND_TYPE", GetCommandType(cmdType, fallbackType)),
                };

                AddTagIdsToParameters(parameters, tags, "P33_10_REQ_EMV_TAG_LIST_FIRST", "P33_10_REQ_EMV_TAG_LIST");

                var command = await ProcessCommand("GetTagDataAsync", "M33_10_EMV_GET_DATA", OnGetTagDataResponse, sendBeforeResponse: false, retryCounter: 1000, cancellationToken: cancellationToken, parameters: parameters.ToArray());

                // On success, the TagDataResponse stored by the response handler is returned. On
                // failure, a new response carries only the failing Result, and its Tags stay
                // unset.
                return command.Result.IsCompleted
                    ? command.GetLastResponse<TagDataResponse>()
                    : new TagDataResponse { Result = command.Result };
            }
            finally
            {
                // Runs in finally, so the elapsed time and the finish trace are logged even when
                // ProcessCommand throws.
                Log.WriteTrace($"RalteRenApi.GetTagDataAsync: {execTime.Elapsed()}", Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.GetTagDataAsync: Finished.");
            }
        }

        /// <summary>
        /// Appends one parameter per tag id. Only the first uses firstId, and the rest share
        /// otherIds. For tags {t1, t2, t3} the list gains (firstId, t1), (otherIds, t2), (otherIds,
        /// t3). A null or empty sequence adds nothing.
        /// </summary>
        private static void AddTagIdsToParameters(List<Parameter> parameters, IEnumerable<string> tagsIds, string firstId, string otherIds)
        {
            if (tagsIds == null)
            {
                return;
            }

            // The flag is cleared after the first addition, so the first-item name is used exactly
            // once per call.
            var isFirst = true;

            foreach (var tagId in tagsIds)
            {
                parameters.Add(new Parameter(isFirst ? firstId : otherIds, tagId));
                isFirst = false;
            }
        }

        /// <summary>
        /// Builds the command-type string by treating each enum value as a single ASCII byte. For
        /// example, a member whose value is 65 becomes "A". Only the low byte of the value is kept.
        /// </summary>
        private static string GetCommandType(TagDataCommandType cmdType, TagDataFallbackType fallbackType = TagDataFallbackType.None)
        {
            var bytes = new byte[] { (byte)cmdType };
            var result = System.Text.Encoding.ASCII.GetString(bytes);

            // A second character is appended only for Fallback with a real fallback type. A
            // Fallback member of 65 plus a fallback member of 66 gives "AB", while any other
            // combination stays one character long.
            if (cmdType != TagDataCommandType.Fallback || fallbackType == TagDataFallbackType.None)
            {
                return result;
            }

            // The one-byte buffer is reused for the fallback value, and its ASCII character is
            // concatenated after the first one.
            bytes[0] = (byte)fallbackType;
            result += System.Text.Encoding.ASCII.GetString(bytes);
            return result;
        }

        /// <summary>
        /// Response callback for the get-data command. It checks that the reply belongs to this
        /// command and that its status is Ok, then parses the returned tags. It always finalizes
        /// the command when it can resolve it, so the awaiting GetTagDataAsync can resume.
        /// </summary>
        private void OnGetTagDataResponse(object sender, EventArgs ea)
        {
            // Declared outside the try so the catch block can tell whether the command was
            // resolved before the failure.
            ICommand command = null;

            try
            {
                Log.WriteTrace("RalteRen.OnGetTagDataResponse: Starting.");

                command = CommandProcessing.CommandUtility.UnboxCommand(sender);
                var messageTemplate = CommandProcessing.CommandUtility.GetLastResponseMessageTemplate(command);

                // A reply whose message id differs from the command name is treated as an internal
                // failure rather than being parsed as tag data.
                if (messageTemplate.Id != command.Name)
                {
                    throw new ResultException(CommandStatusType.InternalFailure, $"The id of the response '{messageTemplate.Id}' does not match the name of the command '{command.Name}'.");
                }

                var status = GetStatusCode(messageTemplate, "P33_10_RES_STATUS");
                if (status != StatusCode.Ok)
                {
                    throw new ResultException(CommandStatusType.Rejected, "Failed to obtain the tags");
                }

                // Empty entries are filtered out before the Ingenico TLV parser sees them, so a
                // reply with blank tag slots produces only the tags that carry data.
                var tags = Tlv.ParseIngenico(messageTemplate.RootNode.GetValueList<string>("P33_10_RES_EMV_TAG").Where(tag => !string.IsNullOrEmpty(tag))).ToArray();
                // The stored response is what GetTagDataAsync reads back through GetLastResponse
                // after the command completes.
                command.AddResponse(new TagDataResponse { Result = ResultType.Completed, Tags = tags }, true);
                command.SetFinalized(CommandStatusType.Completed);
            }
            catch (Exception e)
            {
                // Any exception that is not already a ResultException becomes an InternalFailure
                // carrying the original message, so the finalized status always has a code.
                var resultException = e as ResultException ?? new ResultException(CommandStatusType.InternalFailure, e.Message);
                if (command != null)
                {
                    command.SetFinalized(resultException.Code, resultException.Message);
                }
                else
                {
                    // If unboxing the sender failed there is no command to finalize, so the error
                    // can only be logged.
                    Log.Write("RalteRen.OnGetTagDataResponse: Error. " + resultException, Logger.RecordType.Error);
                }
            }
            finally
            {
                Log.WriteTrace("RalteRen.OnGetTagDataResponse: Finished.");
            }
        }

        /// <summary>
        /// Blocking wrapper over SetTagDataAsync that surfaces the first inner exception in place
        /// of the AggregateException, like GetTagData.
        /// </summary>
        public ResultType SetTagData(TagDataCommandType cmdType, IEnumerable<Parameter> tags = null, TagDataFallbackType fallbackType = TagDataFallbackType.None)
        {
            ResultType result;

            try
            {
                using (var task = Task.Run(async () => await SetTagDataAsync(cmdType, tags, fallbackType)))
                {
                    result = task.Result;
                }
            }
            catch (AggregateException e)
            {
                throw e.InnerExceptions[0];
            }

            return result;
        }

        /// <summary>
        /// Writes EMV tags to the device: each Parameter is encoded as an Ingenico TLV string and
        /// sent with the command type. The result comes from how OnSetTagDataResponse finalizes the
        /// command. No cancellation token is passed here.
        /// </summary>
        public async Task<ResultType> SetTagDataAsync(TagDataCommandType cmdType, IEnumerable<Parameter> tags = null, TagDataFallbackType fallbackType = TagDataFallbackType.None)
        {
            var execTime = new ExecutionTime();

            try
            {
                Log.WriteTrace("RalteRenApi.SetTagDataAsync: Starting.");
                var parameters = new List<Parameter>
                {
                    new Parameter("P33_09_REQ_COMMAND_TYPE", GetCommandType(cmdType, fallbackType)),
                };

                // A null tag list sends the command type alone with no tag parameters.
                AddTagsToParameters(parameters, tags, "P33_09_REQ_EMV_TAG_FIRST", "P33_09_REQ_EMV_TAG");

                var command = await ProcessCommand("SetTagDataAsync", "M33_09_EMV_SET_DATA", OnSetTagDataResponse, sendBeforeResponse: false, retryCounter: 0, parameters: parameters.ToArray());
                // The command's Result is returned directly, so callers see either Completed or
                // the code and message set by the response handler.
                return command.Result;
            }
            finally
            {
                Log.WriteTrace($"RalteRenApi.SetTagDataAsync: {execTime.Elapsed()}", Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.SetTagDataAsync: Finished.");
            }
        }

        /// <summary>
        /// Response callback for the set-data command. It uses the same id check and the same
        /// exception-to-status mapping as the get-data handler. A non-Ok status becomes Rejected,
        /// and the reply carries no data to store.
        /// </summary>
        private void OnSetTagDataResponse(object sender, EventArgs ea)
        {
            ICommand command = null;

            try
            {
                Log.WriteTrace("RalteRen.OnSetTagDataResponse: Starting.");

                command = CommandProcessing.CommandUtility.UnboxCommand(sender);
                var messageTemplate = CommandProcessing.CommandUtility.GetLastResponseMessageTemplate(command);

                if (messageTemplate.Id != command.Name)
                {
                    throw new ResultException(CommandStatusType.InternalFailure, $"The id of the response '{messageTemplate.Id}' does not match the name of the command '{command.Name}'.");
                }

                var status = GetStatusCode(messageTemplate, "P33_09_RES_STATUS");
                if (status != StatusCode.Ok)
                {
                    throw new ResultException(CommandStatusType.Rejected, "Transaction initiation failed");
                }

                command.SetFinalized(CommandStatusType.Completed);
            }
            catch (Exception e)
            {
                var resultException = e as ResultException ?? new ResultException(CommandStatusType.InternalFailure, e.Message);
                if (command != null)
                {
                    command.SetFinalized(resultException.Code, resultException.Message);
                }
                else
                {
                    Log.Write("RalteRen.OnSetTagDataResponse: Error. " + resultException, Logger.RecordType.Error);
                }
            }
            finally
            {
                Log.WriteTrace("RalteRen.OnSetTagDataResponse: Finished.");
            }
        }

        /// <summary>
        /// Same first/other naming rule as AddTagIdsToParameters, but each value is the tag encoded
        /// with Tlv.ToIngenicoTlv, called with both extra arguments set to zero.
        /// </summary>
        private static void AddTagsToParameters(List<Parameter> parameters, IEnumerable<Parameter> tags, string firstId, string otherIds)
        {
            if (tags == null)
            {
                return;
            }

            var isFirst = true;

            foreach (var tag in tags)
            {
                parameters.Add(new Parameter(isFirst ? firstId : otherIds, Tlv.ToIngenicoTlv(tag, 0, 0)));
                isFirst = false;
            }
        }

        /// <summary>
        /// Blocking wrapper that never throws AggregateException. A failure inside the async call
        /// is flattened, and the first inner message is returned as an InternalFailure result.
        /// </summary>
        public ResultType SendAuthResponseToTerminal(IEnumerable<Parameter> tags)
        {
            ResultType response;

            try
            {
                using (var task = Task.Run(async () => await AuthorizationResponseToTerminalAsync(tags)))
                {
                    response = task.Result;
                }
            }
            catch (AggregateException e)
            {
                response = new ResultType { Code = CommandStatusType.InternalFailure, Message = e.Flatten().InnerExceptions[0].Message };
            }

            return response;
        }

        /// <summary>
        /// Sends each tag as a TLV parameter under the same name, with no separate first-item name.
        /// No response handler is registered, so the outcome is whatever ProcessCommand records for
        /// the command.
        /// </summary>
        public async Task<ResultType> AuthorizationResponseToTerminalAsync(IEnumerable<Parameter> tags)
        {
            var execTime = new ExecutionTime();

            try
            {
                Log.WriteTrace("RalteRenApi.AuthorizationResponseToTerminalAsync: Starting.");
                // Select is lazy. The TLV encoding happens when ToArray runs below, and a null
                // tags argument throws at this line, which SendAuthResponseToTerminal reports as
                // an InternalFailure.
                var parameters = tags.Select(tag => new Parameter("P33_04_RES_EMV_TAG", Tlv.ToIngenicoTlv(tag, 0, 0)));
                var command = await ProcessCommand("AuthorizationResponseToTerminalAsync", "M33_04_EMV_AUTHORIZATION_RESPONSE", null, sendBeforeResponse: false, retryCounter: 0, parameters: parameters.ToArray());
                return command.Result;
            }
            finally
            {
                Log.WriteTrace($"RalteRenApi.AuthorizationResponseToTerminalAsync: {execTime.Elapsed()}", Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.AuthorizationResponseToTerminalAsync: Finished.");
            }
        }

        /// <summary>
        /// Waits for the transaction context's card-removed event in slices of statusCheckInterval
        /// milliseconds. It returns Completed when the event fires and ConnectionLost when the link
        /// drops, and it can also return a failed beep result. With no event, no disconnect and no
        /// beep failure, it keeps looping.
        /// </summary>
        public ResultType WaitForCardRemoval(bool doBeep, int statusCheckInterval)
        {
            var execTime = new ExecutionTime();

            try
            {
                Log.WriteTrace("RalteRenApi.WaitForCardRemoval: Starting.");

                // Starts at the full interval. Without beeping, it is never changed, so each wait
                // lasts the whole interval.
                var delay = statusCheckInterval;
                while (true)
                {
                    // The connection is checked before waiting so a device that is already
                    // disconnected is reported without waiting out a full interval.
                    if (!Comm.IsConnected)
                    {
                        return new ResultType { Code = CommandStatusType.ConnectionLost, Message = Locale.Default().PosDeviceConnectionLost };
                    }
                    var cardRemovedEvent = WaitForEvent(TransactionContext.CardRemovedEvent, "TransactionContext.CardRemovedEvent", delay);

                    // The connection is checked again after the wait because the link may drop
                    // while waiting, and a lost connection takes priority over a signalled event.
                    if (!Comm.IsConnected || IsConnectionError)
                    {
                        return new ResultType { Code = CommandStatusType.ConnectionLost, Message = Locale.Default().PosDeviceConnectionLost };
                    }

                    if (cardRemovedEvent)
                    {
                        Log.WriteTrace("RalteRenApi.WaitForCardRemoval: Card removal detected.");
                        return ResultType.Completed;
                    }

                    if (!doBeep)
                    {
                        continue;
                    }

                    // Timing starts before the beep, so the beep duration is subtracted from the
                    // next wait.
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                    Log.WriteTrace("RalteRenApi.WaitForCardRemoval: BeepMessage.");
                    var beepResult = BeepMessage(ToneFrequency.LowTone4200Hz, ToneDuration.Short500Ms);

                    if (beepResult.IsNotCompleted)
                    {
                        Log.WriteTrace("RalteRenApi.WaitForCardRemoval: Beep failed. Breaking the wait for the card removal.");
                        return beepResult;
                    }

                    // Keeps the cycle close to one interval. With a 1000 ms interval and a beep
                    // that took 600 ms, the next wait is 400 ms. If the beep took 1200 ms, the
                    // result is -200 and is clamped to 0 below.
                    delay = (int)(statusCheckInterval - stopwatch.ElapsedMilliseconds);

                    if (delay < 0)
                        delay = 0;
                }
            }
            finally
            {
                Log.WriteTrace($"RalteRenApi.WaitForCardRemoval: {execTime.Elapsed()}", Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.WaitForCardRemoval: Finished.");
            }
        }


        /// <summary>
        /// Check the removed card status until it's confirmed.
        /// </summary>
        /// <param name="doBeep">true if there has to be a beep while checking.</param>
        /// <param name="statusCheckInterval">Interval between each check</param>
        public ResultType WaitForCardRemovedStatus(bool doBeep, int statusCheckInterval)
        {
            var execTime = new ExecutionTime();

            try
            {
                Log.WriteTrace("RalteRenApi.WaitForCardRemovedStatus: Starting.");
                while (true)
                {
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    var cardStatus = GetCardStatus();

                    // A failed status request ends the wait and returns the request's own result,
                    // which can be an InternalFailure produced by GetCardStatus.
                    if (cardStatus.Result.IsNotCompleted)
                    {
                        return cardStatus.Result;
                    }

                    Log.WriteTrace($"RalteRenApi.WaitForCardRemovedStatus: Card Status: {cardStatus.CardStatus}");

                    // Any status other than "I", including null or an empty string, counts as
                    // removal and ends the wait with Completed.
                    if (cardStatus.CardStatus != "I")
                    {
                        return ResultType.Completed;
                    }

                    if (doBeep)
                    {
                        var beepResult = BeepMessage(ToneFrequency.LowTone4200Hz, ToneDuration.Short500Ms);

                        if (beepResult.IsNotCompleted)
                        {
                            Log.WriteTrace("RalteRenApi.WaitForCardRemovedStatus: Beep failed. Breaking the wait for the card removal.");
                            return beepResult;
                        }
                    }

                    // With a 1000 ms interval, a status call and beep taking 700 ms together leave
                    // a 300 ms sleep. If they took 1000 ms or more, the next check starts at once.
                    var delay = (int)(statusCheckInterval - stopwatch.ElapsedMilliseconds);

                    if (delay > 0)
                    {
                        Log.WriteTrace($"RalteRenApi.WaitForCardRemovedStatus: Delay {delay}ms after beep.");
                        // The delay is awaited synchronously, so the calling thread stays blocked
                        // for the whole polling loop.
                        using (var t = Task.Delay(delay))
                        {
                            t.Wait();
                        }
                    }
                    else
                    {
                        Log.WriteTrace("RalteRenApi.WaitForCardRemovedStatus: Delay skipped.");
                    }

                }
            }
            finally
            {
                Log.WriteTrace($"RalteRenApi.WaitForCardRemovedStatus: {execTime.Elapsed()}", Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.WaitForCardRemovedStatus: Finished.");
            }
        }

        /// <summary>
        /// Blocking wrapper over GetCardStatusAsync. Exceptions are turned into a response whose
        /// Result is InternalFailure, which lets WaitForCardRemovedStatus treat them as an ordinary
        /// failed check.
        /// </summary>
        public GetCardStatusResponse GetCardStatus()
        {
            GetCardStatusResponse response;

            try
            {
                using (var task = Task.Run(async () => await GetCardStatusAsync()))
                {
                    response = task.Result;
                }
            }
            catch (AggregateException e)
            {
                response = new GetCardStatusResponse
                {
                    Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = e.Flatten().InnerExceptions[0].Message }
                };

            }

            return response;
        }

        /// <summary>
        /// Sends the status command with no parameters. On success, the card status string is read
        /// from the command's last stored response. On failure, only the Result is filled in and
        /// CardStatus stays unset.
        /// </summary>
        public async Task<GetCardStatusResponse> GetCardStatusAsync()
        {
            var execTime = new ExecutionTime();

            try
            {
                Log.WriteTrace("RalteRenApi.GetCardStatusAsync: Starting.");

                var command = await ProcessCommand("GetCardStatusAsync", "M33_01_EMV_STATUS", OnGetCardStatusResponse, retryCounter: 0);

                return command.Result.IsCompleted
                    ? new GetCardStatusResponse { Result = ResultType.Completed, CardStatus = command.GetLastResponse<string>() }
                    : new GetCardStatusResponse { Result = command.Result };
            }
            finally
            {
                // Logged in finally so timing and the finish trace appear even when ProcessCommand
                // throws.
                Log.WriteTrace($"RalteRenApi.GetCardStatusAsync: {execTime.Elapsed()}", Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.GetCardStatusAsync: Finished.");
            }
        }
    }
}
