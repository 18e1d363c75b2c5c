/*
 * Reads a payment card from the attached terminal and turns the outcome into a CardEntryResult for
 * the POS. ReadCardImpl runs a prompt-and-read loop that retries bad reads a configured number of
 * times. Swiped, keyed and contactless MSD reads are answered straight from track data. Contact
 * and contactless EMV reads leave the loop, start or await the EMV transaction, and build the
 * result from the collected EMV tags. The other methods handle failure paths: they map read
 * outcomes to POS results, send messages to the POS and the device, and wait for card removal.
 * Shared state lives in TransactionContext, which is read and written under
 * TransactionContextLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using FenviLin;

namespace RalteRen
{
    public partial class RalteRenApi
    {
        /// <summary>
        /// Reads the card.
        /// </summary>
        /// <param name="txnData">The transaction data.</param>
        /// <param name="fallback">The fallback.</param>
        /// <param name="isKeyedEntry">If set to true, card keyed entry is allowed.</param>
        /// <param name="posCardEntryMessage">If not empty string, the message is sent to the POS via the status update callback.</param>
        /// <returns>The result.</returns>
        private CardEntryResult ReadCardImpl(TransactionData txnData, FallbackType fallback, bool isKeyedEntry, string posCardEntryMessage)
        {
            // The timer starts before any work, so the finally block logs the full duration for
            // every exit path, including early returns.
            var elapsedTime = new ExecutionTime();

            var locale = txnData.SelectedLocale;
            var statusUpdate = txnData.StatusUpdate;

            // The override flag is cleared on its own under the lock, before the try block, so it
            // is reset even if a later step throws.
            lock (TransactionContextLock)
                TransactionContext.ProcessingMessageOverriden = false;

            try
            {
                lock (TransactionContextLock)
                {
                    // The context is reset and given this transaction's POS status callback in one
                    // locked step, so no one sees a half-prepared context.
                    TransactionContext.Reset();
                    TransactionContext.OnStatusUpdate = txnData.StatusUpdate;
                }

                Log.WriteTrace("RalteRenApi.ReadCardImpl: Starting.", Logger.RecordType.Trace);

                // indicates whether the `Please Insert...` prompt has been displayed before, in which case `Please Swipe...` must not ne displayed.
                var isInsertPromptDisplayed = false;

                // Holds the number of retries left, not the number of attempts. With a configured
                // value of 3 it starts at 2: the first and second bad reads retry and bring it to
                // 1, then 0, and the third bad read returns ChipError. Three reads are made in
                // all. A configured value of 1 or less gives ChipError on the first bad read.
                var chipReadAttemptsBeforeFallback = Config.TransConfig.ChipReadAttemptsBeforeFallback - 1;
                // The allowed entry modes depend on the fallback type, on whether the reader is
                // combined, and on whether keyed entry is permitted.
                var entryModes = GetEntryModes(txnData, fallback, RalteRenConfig.IsCombinedReader, isKeyedEntry);

                // Remembers the entry mode of the previous bad read, so that a change of entry
                // mode between bad reads restarts the retry count.
                CardEntryMode? badReadEntryMode = null;
                CardReadResultType cardReadResult = CardReadResultType.Error;
                bool badReadHappened = false;

                ReadCardResponse readResult;
                CardSource cardSource;
                CardEntryMode posEntryMode;
                ReadCardExitType exitType;

                // Each pass is one read attempt. A pass ends in a return, in continue for a
                // retryable bad read or a swiped chip card, or in break for a good EMV read that
                // needs further processing below.
                while (true)
                {
                    // The POS message is sent again at the start of every attempt, retries
                    // included.
                    if (posCardEntryMessage != string.Empty)
                        statusUpdate.Invoke(posCardEntryMessage);

                    Log.WriteTrace("RalteRenApi.ReadCardImpl: TransactionContext.CardRemovedEvent.Reset.", Logger.RecordType.Trace);
                    // These per-attempt resets clear any card removal or authorization signal left
                    // from an earlier attempt. The exit type starts as GoodRead and the confirm
                    // status as Accepted, so only values set later during this attempt report a
                    // failure.
                    lock (TransactionContextLock)
                    {
                        TransactionContext.CardRemovedEvent.Reset();
                        TransactionContext.AuthRequestOrError.Reset();
                        TransactionContext.AuthRequestOrError.Reset();
                        TransactionContext.State.CardStatus = CardStatusType.NotInserted;
                        TransactionContext.ReadCardExitType = ReadCardExitType.GoodRead;
                        TransactionContext.TotalConfirmStatus = ConfirmStatus.Accepted;
                    }

                    // After a bad read, or when in MSR fallback, the amount is sent to the device
                    // again before reading. The first argument excludes cashback: a total of 50.00
                    // with 10.00 cashback sends 40.00 and 10.00. A null cashback sends the full
                    // total and null.
                    if (badReadHappened || fallback == FallbackType.FallbackMSR)
                    {
                        Log.WriteTrace("RalteRenApi.ReadCardImpl: SetAmount.", Logger.RecordType.Trace);
                        var result = SetAmount(txnData.TotalAmount - (txnData.CashbackAmount ?? 0.0M), txnData.CashbackAmount);
                        if (result.IsNotCompleted)
                            return GetCardEntryResult(new ReadCardResponse { Result = result }, CardReadResultType.Error, locale, result);
                    }

                    // Without fallback, GetEntryPrompt receives the insert-prompt flag, so a retry
                    // after a swiped chip card can use the insert wording. Any fallback always
                    // uses the swipe prompt.
                    readResult = ReadCard(
                        fallback == FallbackType.None ? txnData.GetEntryPrompt(isInsertPromptDisplayed, locale) : locale.SwipePrompt,
                        locale.FormCardEntry,
                        entryModes);

                    // The flag applies only to the read just made. It is set again only when a
                    // chip card is swiped on a non-combined reader.
                    isInsertPromptDisplayed = false;

                    cardSource = readResult.CardSource;
                    // The entry mode is stored in the context before the result is checked, so
                    // even a failed read leaves its mode recorded.
                    posEntryMode = GetPosEntryModeCode(cardSource);
                    lock (TransactionContextLock)
                        TransactionContext.CardEntryMode = posEntryMode;

                    // The post-read delay runs before any result check, so it also applies to
                    // failed reads.
                    Delay(RalteRenConfig.DelayAfterReadingCard, "RalteRenApi.ReadCardImpl: After card reading");

                    // A command-level failure from the device ends the read at once with Error. It
                    // is never retried.
                    if (readResult.Result.IsNotCompleted)
                        return GetCardEntryResult(readResult, CardReadResultType.Error, locale, readResult.Result);

                    lock (TransactionContextLock)
                        exitType = readResult.ExitType;

                    if (exitType == ReadCardExitType.BadRead)
                    {
                        badReadHappened = true;

                        // ProcessBadRead returns a result only when showing a message or waiting
                        // for card removal fails. Null means the retry logic below continues.
                        var cardReadResultAndResult = ProcessBadRead(readResult, locale.BadCardRead, statusUpdate, locale);
                        if (cardReadResultAndResult != null)
                            return cardReadResultAndResult;

                        // Retries are counted per entry mode. For example, a bad chip read
                        // followed by a bad swipe restores the full retry count. On the first bad
                        // read badReadEntryMode is still null, so nothing is reset.
                        if (badReadEntryMode != null && posEntryMode != badReadEntryMode.Value)
                            chipReadAttemptsBeforeFallback = Config.TransConfig.ChipReadAttemptsBeforeFallback - 1;

                        // Keyed entry is never retried. Once retries run out, the read is reported
                        // as ChipError with a Completed result rather than as a command failure.
                        if (chipReadAttemptsBeforeFallback <= 0 || posEntryMode == CardEntryMode.Keyed)
                            return GetCardEntryResult(readResult, CardReadResultType.ChipError, locale, ResultType.Completed);

                        // Fallback is allowed, however, try reading again at most ChipReadAttemptsBeforeFallback times.
                        Log.Write("Error. Unable to read the card. Try again.", Logger.RecordType.Warning);
                        // Stored so the next bad read can detect a change of entry mode.
                        badReadEntryMode = posEntryMode;
                        chipReadAttemptsBeforeFallback--;
                        continue;
                    }
                    else if (exitType == ReadCardExitType.GoodRead)
                    {
                        // A good read restores the full retry count for any later loop pass, for
                        // example after a chip card swipe.
                        chipReadAttemptsBeforeFallback = Config.TransConfig.ChipReadAttemptsBeforeFallback - 1;

                        // When only gift or loyalty is enabled, track parsing is skipped and the
                        // read counts as Success. card, serviceCode and trackData then stay null,
                        // so the returned PAN is empty and the expiration date is the default
                        // DateTime.
                        var forceDataFromTrack = txnData.IsOnlyGiftOrLoyaltyEnabled;

                        Tuple<string, string, DateTime> trackData = null;
                        string serviceCode = null;
                        string card = null;

                        if (!forceDataFromTrack)
                        {
                            // The tuple is used as PAN, service code and expiry date. Null track
                            // data gives empty strings, which leads to the BadTrackData return
                            // below for swipe, keyed and contactless MSD sources.
                            trackData = GetCardDataFromTrack(readResult.Track1, readResult.Track2);
                            serviceCode = trackData != null ? trackData.Item2 : string.Empty;
                            card = trackData != null ? trackData.Item1 : string.Empty;
                        }
                        else
                            cardReadResult = CardReadResultType.Success;

                        // Only these three sources are answered from inside the loop. Good contact
                        // or contactless EMV reads skip this block and reach the break at the end
                        // of the loop.
                        if (cardSource == CardSource.Msr || cardSource == CardSource.ContactlessMsd || cardSource == CardSource.Keyed)
                        {
                            string ctlsMsdAid = null;

                            if (!forceDataFromTrack)
                            {
                                // An empty service code shows the bad-card message on the device.
                                // The result is BadTrackData with a Rejected code, or the display
                                // result itself if showing the message failed.
                                if (serviceCode == string.Empty)
                                {
                                    // Service Code read from Track 2 is empty.
                                    var result = ShowStatusAndDelay(locale.FormSeveralLines, locale.BadCard, locale);
                                    return GetCardEntryResult(readResult, CardReadResultType.BadTrackData, locale,
                                        !result.IsCompleted
                                            ? result
                                            : new ResultType { Code = CommandStatusType.Rejected, Message = locale.BadCard }
                                       );

                                }

                                ServiceCodeData serviceCodeParsed;
                                try
                                {
                                    // Any exception from the ServiceCodeData constructor is
                                    // handled the same way as an empty service code.
                                    serviceCodeParsed = new ServiceCodeData(serviceCode);
                                }
                                catch
                                {
                                    // bad service code
                                    var result = ShowStatusAndDelay(locale.FormSeveralLines, locale.BadCard, locale);
                                    return GetCardEntryResult(readResult, CardReadResultType.BadTrackData, locale,
                                        !result.IsCompleted
                                            ? result
                                            : new ResultType { Code = CommandStatusType.Rejected, Message = locale.BadCard }
                                       );

                                }

                                if (cardSource == CardSource.Msr)
                                {
                                    // A chip-capable card swiped while EMV is enabled and no
                                    // fallback is active is not accepted as a swipe.
                                    if (txnData.IsEmvEnabled && serviceCodeParsed.Technology == TechnologyType.Chip && fallback == FallbackType.None)
                                    {
                                        // A combined reader returns PromptContactEntry together
                                        // with the swiped PAN, service code and tracks, instead of
                                        // prompting on the device here.
                                        if (RalteRenConfig.IsCombinedReader)
                                            return new CardEntryResult
                                            {
                                                Result = ResultType.Completed,
                                                PAN = card,
                                                ServiceCode = serviceCode,
                                                CardReadTime = readResult.ResponseTime,
                                                CardReadResult = CardReadResultType.PromptContactEntry,
                                                PosEntryMode = GetPosEntryModeCode(CardSource.Msr),
                                                Track1 = readResult.Track1,
                                                Track2 = readResult.Track2,
                                                Track3 = readResult.Track3
                                            };

                                        Log.Write("Chip card swiped. Prompting to insert.", Logger.RecordType.Warning);
                                        // Otherwise, the chip-card-swiped message is shown for the
                                        // configured delay before the card is read again.
                                        var result = ShowStatusAndDelay(locale.FormSeveralLines, locale.ChipCardSwiped, locale, Config.TransConfig.DelayAfterChipCardSwiped, "DelayAfterChipCardSwiped");
                                        if (result.IsNotCompleted)
                                            return GetCardEntryResult(readResult, CardReadResultType.Error, locale, result);

                                        // Set after the message is shown, so the next ReadCard
                                        // call gets the insert prompt. The flag is cleared again
                                        // right after that read.
                                        isInsertPromptDisplayed = true;
                                        continue; // try to read the card again
                                    }
                                }
                                else if (cardSource == CardSource.ContactlessMsd)
                                {
                                    // The returned value is treated as the contactless MSD
                                    // application id in hex and is required to complete
                                    // successfully.
                                    var getVariableResponse = GetVariable("605");
                                    var result = getVariableResponse.Result;
                                    if (result.IsNotCompleted)
                                        return GetCardEntryResult(readResult, CardReadResultType.Error, locale, getVariableResponse.Result);

                                    byte[] ctlsMsdAidBytes;
                                    // An empty value, an odd length or non-hex characters are
                                    // rejected, because each byte needs two hex digits. For
                                    // example, "A000" gives two bytes, while "A00" is refused.
                                    if (string.IsNullOrEmpty(getVariableResponse.Value) || getVariableResponse.Value.Length % 2 != 0 || !getVariableResponse.Value.TryParseHex(out ctlsMsdAidBytes))
                                        return GetCardEntryResult(readResult, CardReadResultType.Error, locale,
                                            new ResultType
                                            {
                                                Code = CommandStatusType.Rejected,
                                                Message = "The terminal returned an invalid application id"
                                            }
                                        );

                                    // Replaces any EMV tags in the context with the single tag
                                    // 9F06, the EMV Application Identifier, holding the parsed AID
                                    // bytes.
                                    TransactionContext.EmvTags = new[] { new Parameter("9F06", ctlsMsdAidBytes) };

                                    ctlsMsdAid = getVariableResponse.Value;

                                    var rawCtlsMsdAidsAllowed = Config.ProcessorConfig.CtlsMsdAllowedForAid;

                                    // Allowed AIDs are matched as case-insensitive prefixes, so an
                                    // allowed "A000000003" accepts "a0000000031010". A null list
                                    // allows every AID. An empty list matches nothing, so every
                                    // AID is rejected and handled as CandidatesListEmpty.
                                    if (!string.IsNullOrEmpty(ctlsMsdAid) && rawCtlsMsdAidsAllowed != null && rawCtlsMsdAidsAllowed.All(aid => !ctlsMsdAid.StartsWith(aid, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        Log.Write("RalteRenApi.ReadCardImpl: Contactless MSD is not supported for the card AID.", Logger.RecordType.Warning);
                                        return ProcessNotGoodRead(readResult, ReadCardExitType.CandidatesListEmpty, statusUpdate, locale);
                                    }
                                }

                                cardReadResult = CardReadResultType.Success;
                            }

                            // The PAN loses trailing 'F' padding, so "4111111111111111FF" becomes
                            // "4111111111111111". Track 2 gets sentinels added. Results built here
                            // are never QuickChip and carry no EMV response list.
                            var cardEntryResult = new CardEntryResult
                            {
                                Result = ResultType.Completed,
                                CardReadTime = readResult.ResponseTime,
                                CardReadResult = cardReadResult,
                                PAN = card != null
                                    // Sometimes the returned PAN is fine, but has extraneous 'F's at the end.
                                    ? card.TrimEnd('F')
                                    : string.Empty,
                                ServiceCode = serviceCode,
                                PosEntryMode = posEntryMode,
                                SelectedAid = ctlsMsdAid,
                                Track1 = readResult.Track1,
                                Track2 = AddSentinelsToTrack2(readResult.Track2),
                                Track3 = readResult.Track3,
                                ExpirationDate = (trackData == null) ? new DateTime() : trackData.Item3,
                                IsQuickChip = false,
                                ResponseList = null
                            };

                            return cardEntryResult;
                        }
                    }
                    else
                        return ProcessNotGoodRead(readResult, exitType, statusUpdate, locale);

                    // Leave the loop for the EMV processing.
                    break;
                }

                // Contact EMV reads start the terminal transaction here. Contactless EMV skips
                // this step. The second argument depends on QuickChip being enabled for a contact
                // EMV card.
                if (cardSource != CardSource.ContactlessEmv)
                {
                    var initTransactionResult = InitiateTransaction("NO", txnData.IsQuickChipEnabled && cardSource == CardSource.ContactEmv ? "LRU" : "");
                    if (initTransactionResult.IsNotCompleted)
                    {
                        // A lost connection or missing response is returned as is. Any other
                        // failure is replaced by the result of ResetWaitCardRemovalShowStatus.
                        var result = initTransactionResult.Code == CommandStatusType.ConnectionLost || initTransactionResult.Code == CommandStatusType.NoResponse
                            ? initTransactionResult
                            : ResetWaitCardRemovalShowStatus(locale);

                        return new CardEntryResult
                        {
                            Result = result,
                            CardReadTime = readResult.ResponseTime,
                            CardReadResult = CardReadResultType.Error,
                            PosEntryMode = GetPosEntryModeCode(cardSource),
                            Track1 = readResult.Track1,
                            Track2 = readResult.Track2,
                            Track3 = readResult.Track3
                        };
                    }
                }

                // Waits with no timeout for transaction initialization to finish. The wait itself
                // reports no status, so the connection and cancellation are checked right after
                // it.
                WaitForEvent(TransactionContext.TxnInitFinished, "TransactionContext.TxnInitFinished", Timeout.Infinite);

                if (!Comm.IsConnected || IsConnectionError)
                    return
                        new CardEntryResult
                        {
                            Result = new ResultType { Code = CommandStatusType.ConnectionLost, Message = txnData.SelectedLocale.PosDeviceConnectionLost },
                            PosEntryMode = GetPosEntryModeCode(cardSource),
                            CardReadTime = readResult.ResponseTime,
                            Track1 = readResult.Track1,
                            Track2 = readResult.Track2,
                            Track3 = readResult.Track3
                        };

                // Cancellation is checked once here and again after the contactless authorization
                // wait, since it can be requested during either wait.
                if (TransactionContext.IsCancellationRequested)
                    return GetCardEntryResult(
                        readResult,
                        CardReadResultType.CancelledByCustomer,
                        locale,
                        new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByAttendant }
                    );

                // Contactless EMV also waits, without a timeout, for the authorization request or
                // error event that was cleared at the start of the attempt.
                if (cardSource == CardSource.ContactlessEmv)
                {
                    Log.WriteTrace("RalteRenApi.AcceptCardImpl: TransactionContext.AuthRequestOrError.Wait.", Logger.RecordType.Trace);
                    WaitForEvent(TransactionContext.AuthRequestOrError, "TransactionContext.AuthRequestOrError", Timeout.Infinite);

                    if (!Comm.IsConnected || IsConnectionError)
                        return new CardEntryResult
                        {
                            Result = new ResultType { Code = CommandStatusType.ConnectionLost, Message = txnData.SelectedLocale.PosDeviceConnectionLost },
                            CardReadTime = readResult.ResponseTime
                        };
                }

                if (TransactionContext.IsCancellationRequested)
                    return GetCardEntryResult(
                        readResult,
                        CardReadResultType.CancelledByCustomer,
                        locale,
                        new ResultType { Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelledByAttendant }
                    );

                // Reads the exit type from the context rather than from the read response. The
                // loop reset it to GoodRead, so any other value was set during EMV processing.
                lock (TransactionContextLock)
                    exitType = TransactionContext.ReadCardExitType;

                if (exitType != ReadCardExitType.GoodRead)
                {
                    Log.WriteTrace("RalteRenApi.AcceptCard: TxnInitFinished. TransactionContext.ReadCardExitType: " + exitType, Logger.RecordType.Trace);
                    // The exit type is first mapped to a card read result, and that result is then
                    // mapped to the POS ResultType.
                    cardReadResult = GetCardReadResult(exitType);
                    var cardReadResultAndResult = ReadCardExitTypeToResultType(cardReadResult, posEntryMode, locale);

                    // For invalid card data or a failed Track 2 consistency check, the bad card
                    // message is shown and the mapped result kept. A contact card must be removed
                    // before that message is shown.
                    if (exitType == ReadCardExitType.CardDataInvalid || exitType == ReadCardExitType.Track2ConsistencyFailed)
                    {
                        // Only invalid card data or a failed Track 2 check leads to the bad-card
                        // handling. A failure there overrides the mapped result with Error.
                        var result = ProcessBadCard(posEntryMode, locale.BadCard, statusUpdate, locale);
                        if (result.IsNotCompleted)
                            return GetCardEntryResult(readResult, CardReadResultType.Error, locale, result);
                    }

                    // res is built before the QuickChip resume and the card removal wait. Those
                    // steps can only replace it with an Error result when they fail; when they
                    // succeed, res is returned unchanged.
                    var res = GetCardEntryResult(readResult, cardReadResult, locale, cardReadResultAndResult);

                    if (txnData.IsQuickChipEnabled && !posEntryMode.IsContactless())
                    {
                        // If QuickChip mode is used with contact EMV transaction, then after the first
                        // DataMgm after take transaction is called and the terminal is waiting for OK, that is for VM_DecideOnlinePIN
                        // Resume command has to be used with subsequent Activate command to the CM2 application.
                        // In this state the Resume command would lead into a flow equivalent to take transaction where tag 9F15 could be read,
                        // and then the Activate command to the view manager application would send decide PIN command with the data from the Resume command.
                        var result = cardReadResultAndResult = SetTagData(TagDataCommandType.ResumeAndRunBuiltInScreen);
                        if (result.IsNotCompleted)
                            return GetCardEntryResult(readResult, CardReadResultType.Error, locale, cardReadResultAndResult);
                    }

                    // A contact card must be removed before returning, unless the exit type
                    // already says the card was removed.
                    if (posEntryMode == CardEntryMode.ContactEmv && exitType != ReadCardExitType.CardRemoved)
                    {
                        Log.WriteTrace("RalteRenApi.AcceptCardImpl: WaitForCardRemoval.", Logger.RecordType.Trace);

                        var result = cardReadResultAndResult = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);

                        if (result.IsNotCompleted)
                            return GetCardEntryResult(readResult, CardReadResultType.Error, locale, cardReadResultAndResult);
                    }

                    return res;
                }

                // EMV contact or contactless transaction


                List<Parameter> tags;
                // A copy of the tags is taken under the lock, so the checks below work on a stable
                // list. A null tag set becomes an empty list and then fails the tag 84 check.
                lock (TransactionContextLock)
                    tags = TransactionContext.EmvTags != null ? TransactionContext.EmvTags.ToList() : new List<Parameter>();

                // (!) The SelectedAid parameter is required mandatory tag!
                var selectedAidTagOpt = tags.GetParameter("84");
                if (selectedAidTagOpt == null)
                    return GetCardEntryResult(readResult, CardReadResultType.Error, locale,
                        new ResultType
                        {
                            Code = CommandStatusType.Rejected,
                            Message = "Unable to locate the Selected AID tag 84"
                        }
                    );

                // PAN, service code and expiry date are taken from the EMV tags, not from the raw
                // tracks. The two checks below require the first two of them.
                var trackParameters = GetTrackParameters(tags);

                // PAN is mandatory for financial transactions. Card expiration date is mandatory if at least one of the "Expiration Date Check" CVM or
                // "Enciphered PIN Verified Online" CVM is supported. 
                if (trackParameters.Pan == null)
                    return GetCardEntryResult(readResult, CardReadResultType.Error, locale,
                        new ResultType
                        {
                            Code = CommandStatusType.Rejected,
                            Message = "Unable to locate the PAN"
                        }
                    );

                if (trackParameters.ExpiryDate == null)
                    return GetCardEntryResult(readResult, CardReadResultType.Error, locale,
                        new ResultType
                        {
                            Code = CommandStatusType.Rejected,
                            Message = "Unable to locale the card expiration date"
                        }
                    );

                // The cardholder verification method is chosen from the same tag list.
                var cvm = GetSelectedCvm(tags);

                if (cardSource == CardSource.ContactlessEmv)
                {
                    ContactlessOutcome contactlessOutcome;
                    lock (TransactionContextLock)
                        contactlessOutcome = TransactionContext.ContactlessOutcome;

                    // A contactless NormalDecline outcome still counts as a successful card read.
                    // Every other case maps the exit type from the original read response, not the
                    // one stored in the context.
                    cardReadResult = contactlessOutcome == ContactlessOutcome.NormalDecline
                        ? CardReadResultType.Success
                        : GetCardReadResult(readResult.ExitType);
                }
                else
                    cardReadResult = GetCardReadResult(readResult.ExitType);

                // The selected AID is formatted as uppercase hex without separators. For example,
                // bytes A0 00 00 become "A0-00-00" from BitConverter and then "A00000".
                return new CardEntryResult
                {
                    Result = ResultType.Completed,
                    CardReadResult = cardReadResult,
                    CardReadTime = readResult.ResponseTime,
                    SelectedCvm = cvm,
                    PAN = trackParameters.Pan,
                    ServiceCode = trackParameters.ServiceCode,
                    PosEntryMode = posEntryMode,
                    SelectedAid = BitConverter.ToString((byte[])selectedAidTagOpt.Value).Replace("-", string.Empty),
                    Track1 = readResult.Track1,
                    Track2 = readResult.Track2,
                    Track3 = readResult.Track3,
                    ExpirationDate = trackParameters.ExpiryDate.Value,
                    IsQuickChip = txnData.IsQuickChipEnabled,
                    ResponseList = GetPreparedTags(tags),
                };
            }
            finally
            {
                // Runs on every exit, returns and exceptions alike, and logs the elapsed time and
                // completion.
                Log.WriteTrace("RalteRenApi.AcceptCardImpl: " + elapsedTime.Elapsed(), Logger.RecordType.ExecTime);
                Log.WriteTrace("RalteRenApi.AcceptCardImpl: Finished.", Logger.RecordType.Trace);
            }
        }
        /// <summary>
        /// Processes a not good read result.
        /// </summary>
        /// <param name="readCardResponse">The read response.</param>
        /// <param name="exitType">Type of the exit.</param>
        /// <param name="statusUpdate">The status update callback.</param>
        /// <param name="locale">The locale.</param>
        /// <returns>The processed read result.</returns>
        private CardEntryResult ProcessNotGoodRead(ReadCardResponse readCardResponse, ReadCardExitType exitType, CallbackAsTask<string> statusUpdate, Locale locale)
        {
            // The mapped result's message goes to the POS before anything is shown on the device.
            var result = ReadCardExitTypeToResultType(exitType, locale);
            statusUpdate.Invoke(result.Message);

            string deviceMessage = GetDeviceErrorMessage(exitType, locale);

            // A cancelled read shows its message without the usual delay. Every other exit type
            // shows the message and then waits.
            var deviceStatus = exitType != ReadCardExitType.Cancelled
                ? ShowStatusAndDelay(locale.FormSeveralLines, deviceMessage, locale)
                : ShowStatus(locale.FormSeveralLines, deviceMessage, locale);

            // The returned result is chosen in this order: a failed device display first, then a
            // failed read command, and otherwise the result mapped from the exit type.
            return GetCardEntryResult(
                readCardResponse,
                GetCardReadResult(exitType),
                locale,
                !deviceStatus.IsCompleted
                    ? deviceStatus
                    : readCardResponse.Result.IsCompleted
                        ? result
                        : readCardResponse.Result);
        }

        /// <summary>
        /// Maps Ingenico card read results to POS result.
        /// </summary>
        /// <param name="cardReadResult">The card read result.</param>
        /// <param name="entryMode">The card entry mode.</param>
        /// <param name="locale">The locale.</param>
        /// <returns>The result.</returns>
        private static ResultType ReadCardExitTypeToResultType(CardReadResultType cardReadResult, CardEntryMode entryMode, Locale locale)
        {
            // Only Success maps to Completed. Error, ChipError and any other unlisted value fall
            // to the default InternalFailure with the generic transaction error message.
            switch (cardReadResult)
            {
                case CardReadResultType.Success:
                    return ResultType.Completed;
                case CardReadResultType.CardRemoved:
                    return new ResultType { Code = CommandStatusType.InternalFailure, Message = locale.PosCardRemoved };
                case CardReadResultType.BadTrackData:
                    return new ResultType { Code = CommandStatusType.Rejected, Message = locale.PosBadCard };
                case CardReadResultType.CancelledByCustomer:
                    // An Unknown entry mode means no card was presented, so the message says
                    // cancelled or timed out rather than cancelled by the customer.
                    return new ResultType { Code = CommandStatusType.Cancelled, Message = entryMode == CardEntryMode.Unknown
                        ? locale.PosTransactionCancelledOrTimeout
                        : locale.PosTransactionCancelledByCustomer };
                default:
                    return new ResultType { Code = CommandStatusType.InternalFailure, Message = locale.TransactionError };
            }
        }

        /// <summary>
        /// Processes a bad read result.
        /// </summary>
        /// <param name="readCardResponse">The read response.</param>
        /// <param name="deviceMessage">The device message for the non-DCC IPP platforms.</param>
        /// <param name="statusUpdate">The status update callback.</param>
        /// <param name="locale">The locale.</param>
        /// <returns>The processed read result; <see langword="null"/> if processing should continue regularly.</returns>
        private CardEntryResult ProcessBadRead(ReadCardResponse readCardResponse, string deviceMessage, CallbackAsTask<string> statusUpdate, Locale locale)
        {
            ResultType result;

            // Handling depends on where the bad read came from, and each case tells the POS about
            // it. Only contact EMV waits for the card to be removed.
            switch (readCardResponse.CardSource)
            {
                case CardSource.ContactEmv:
                    // A contact card stays in the reader, so both the POS and the device ask for
                    // it to be removed before the read is retried.
                    statusUpdate.Invoke(locale.PosBadCardRead + ". " + locale.PosRemoveCard);

                    var showStatusResponse = result = ShowStatus(locale.FormSeveralLines, deviceMessage + "\n" + locale.RemoveCard, locale);
                    if (showStatusResponse.IsNotCompleted)
                        return GetCardEntryResult(readCardResponse, CardReadResultType.Error, locale, result);

                    // Waits until the card is removed. A failure here, like a failed display
                    // above, ends the read with Error.
                    var waitCardRemovalResult = result = WaitForCardRemoval(true, Config.TransConfig.CardRemovalStatusCheckInterval);
                    if (waitCardRemovalResult.IsNotCompleted)
                        return GetCardEntryResult(readCardResponse, CardReadResultType.Error, locale, result);
                    break;

                case CardSource.ContactlessMsd:
                    // Contactless MSD shows nothing on the device. It only informs the POS and
                    // pauses.
                    statusUpdate.Invoke(locale.PosBadCardRead);
                    DelayAfterShowingTxnStatus();
                    break;

                case CardSource.Msr:
                    statusUpdate.Invoke(locale.PosBadCardRead);

                    var acceptCardErrorStatus = result = ShowStatus(locale.FormSeveralLines, deviceMessage, locale);
                    if (acceptCardErrorStatus.IsNotCompleted)
                        return GetCardEntryResult(readCardResponse, CardReadResultType.Error, locale, result);

                    // Give the customer time to eventually read the prompt
                    DelayAfterShowingTxnStatus();
                    break;

                default:
                    // Other sources only inform the POS. No device message and no delay.
                    statusUpdate.Invoke(locale.PosBadCardRead);
                    break;
            }

            // Null tells the caller to go on with its retry or fallback logic.
            return null;
        }

        /// <summary>
        /// Processes a bad card status after ReadCard.
        /// </summary>
        /// <param name="entryMode">Entry mode.</param>
        /// <param name="deviceMessage">Message to be shown in the DCC UI for non-DCC IPP.</param>
        /// <param name="statusUpdate">POS status update callback (text in the bottom row of POS UI).</param>
        /// <param name="locale">Localized device messages.</param>
        /// <returns>If unable to show a (keyboard-only) error, the corresponding result; Completed otherwise.</returns>
        private ResultType ProcessBadCard(CardEntryMode entryMode, string deviceMessage, CallbackAsTask<string> statusUpdate, Locale locale)
        {
            ResultType result;

            // A contact card must be removed before the bad-card message is shown on the device.
            // Other entry modes only inform the POS.
            if (entryMode == CardEntryMode.ContactEmv)
            {
                statusUpdate.Invoke(locale.PosBadCard + ". " + locale.PosRemoveCard);
                var waitCardRemoval = result = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);
                if (waitCardRemoval.IsNotCompleted)
                    return result;
            }
            else
                statusUpdate.Invoke(locale.PosBadCard);

            // A failure to show the message is returned. Otherwise the message stays on screen for
            // the standard delay before Completed is returned.
            var displayStatus = result = ShowStatus(locale.FormSeveralLines, deviceMessage, locale);
            if (displayStatus.IsNotCompleted)
                return result;

            DelayAfterShowingTxnStatus();

            return ResultType.Completed;
        }
    }
}
