/*
 * Turns the device's EMV replies into the results each transaction stage returns, and drives the
 * terminal screen along the way. GetEncryptedData picks the encrypted payload by entry mode.
 * TransactionInitiation reads the first GEN AC tags from TransactionContext.EmvTags.
 * TransactionCompletion sends the host reply to the terminal, waits on
 * TransactionContext.AuthConfirmEvent, then reads the second GEN AC tags from the same shared tag
 * array. ProcessTransactionResult ends the flow with host processing, an optional tone, card
 * removal and a status screen. Failures during initiation go through ProcessFirstGenAcError, which
 * resets the device before reporting the error.
 */
namespace RalteRen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using DeviceFramework;

    using DeviceFramework.CommonTypes;

    using DeviceFramework.Data;


    using FenviLin;

    using NorlaZa;

    using CardData = FenviLin.CardData;

    /// <summary>
    /// RalteRen device API library.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public partial class RalteRenApi : DeviceBase, IDisposable
    {
        /// <inheritdoc />
        public override EncryptedData GetEncryptedData(TransactionData txnData, CardData cardData)
        {
            // When the device is not configured as encrypted, the caller gets null rather than an
            // EncryptedData object.
            if (!Config.DeviceConfig.IsDeviceEncrypted)
                return null;

            Locale locale = txnData.SelectedLocale;
            KeyedData keyedData = cardData.KeyedEntryResponse;
            CardEntryResult reply = cardData.CardEntryData;
            EncryptionType encryptionType = Config.DeviceConfig.DeviceEncryptionType;

            // Keyed entry data takes precedence over any card reply and its blob is passed through
            // unchanged. The encrypted flag is set only when the blob is non-empty.
            if (keyedData != null)
            {
                return new EncryptedData
                {
                    Result = ResultType.Completed,
                    Encryption = encryptionType,
                    ReturnedDataType = EncryptionDataType.EmvData,
                    Blob1 = keyedData.Blob,
                    IsBlobContainEncryptedData = !String.IsNullOrEmpty(keyedData.Blob)
                };
            }

            EncryptionDataType returnedDataType;
            string encryptedData;

            // Every case either assigns both encryptedData and returnedDataType or throws, which
            // keeps both locals definitely assigned for the return below.
            switch (reply.PosEntryMode)
            {
                case CardEntryMode.ContactEmv:
                case CardEntryMode.ContactlessEmv:
                    {
                        List<Parameter> tags = reply.ResponseList;

                        Parameter[] encDataTags;
                        // The tag searched for depends on the configured encryption type: FF1F for
                        // IngenicoTDES and FF21 for every other type. A null tag list and a
                        // missing tag produce the same error, and only the first matching tag is
                        // used.
                        if (encryptionType == EncryptionType.IngenicoTDES)
                        {
                            if (tags == null ||
                                (encDataTags = tags.Where(tag => tag.Id == "FF1F").ToArray()).Length == 0)
                            {
                                throw new ErrorException("2", "Error",
                                    "The device did not return the encrypted card data",
                                    CommandStatusType.NoResponse, locale.TransactionError, "E");
                            }
                        }
                        else
                        {
                            if (tags == null ||
                                (encDataTags = tags.Where(tag => tag.Id == "FF21").ToArray()).Length == 0)
                            {
                                throw new ErrorException("2", "Error",
                                    "The device did not return the encrypted card data",
                                    CommandStatusType.NoResponse, locale.TransactionError, "E");
                            }
                        }

                        // The pattern match rejects a value that is not a byte array, including
                        // null, as well as an empty array.
                        if (!(encDataTags[0].Value is Byte[] ffEncData) || ffEncData.Length == 0)
                        {
                            throw new ErrorException("2", "Error",
                                "The encrypted card data returned by the device is invalid",
                                CommandStatusType.NoResponse, locale.TransactionError, "E");
                        }

                        try
                        {
                            // The raw bytes are turned into hex text, and any exception from the
                            // conversion is rethrown as a device error carrying the original
                            // message.
                            encryptedData = ffEncData.ToHex();
                        }
                        catch (Exception ex)
                        {
                            throw new ErrorException("2", "Error",
                                "Encrypted card data tag DFF21 value is invalid, cannot be parsed to an ASCII string. " + ex.Message,
                                CommandStatusType.NoResponse, locale.TransactionError, "E");
                        }

                        // Both EMV entry modes report TrackData, not EmvData.
                        returnedDataType = EncryptionDataType.TrackData;
                    }
                    break;
                case CardEntryMode.Msr:
                    encryptedData = reply.Track3;
                    returnedDataType = EncryptionDataType.TrackData;
                    break;
                // Unknown entry behaves like MSR and uses Track3. It also replaces the card's
                // response list with that list merged with the context's current EMV tags.
                case CardEntryMode.Unknown:
                    encryptedData = reply.Track3;
                    returnedDataType = EncryptionDataType.TrackData;

                    cardData.CardEntryData.ResponseList = cardData.CardEntryData.ResponseList.MergeParameters(TransactionContext.EmvTags);
                    break;
                // Any entry mode without its own case lands here. For example, Keyed entry with a
                // null KeyedEntryResponse fails with "not supported".
                default:
                    throw new ErrorException("2", "Error",
                        string.Format("Entry mode '{0}' is not supported", reply.PosEntryMode),
                        CommandStatusType.NoResponse, locale.TransactionError, "E");
            }

            // IsBlobContainEncryptedData is false when Track3 is null or empty, even though the
            // result is still Completed.
            return new EncryptedData
            {
                Result = ResultType.Completed,
                Encryption = encryptionType,
                ReturnedDataType = returnedDataType,
                Blob1 = encryptedData,
                IsBlobContainEncryptedData = !String.IsNullOrEmpty(encryptedData)
            };
        }

        /// <inheritdoc />
        public override TransactionInitiationResponse TransactionInitiation(TransactionData txnData, CardData cardData, IEnumerable<int> emvTags = null)
        {
            // The locale is read outside the try so that the catch handler can pass it to
            // ProcessFirstGenAcError.
            Locale l = txnData.SelectedLocale;

            try
            {
                // Every value returned below comes from the tag array that the transaction context
                // holds at this moment.
                var tags = TransactionContext.EmvTags;

                // Only the exact ordinal string "sale" makes a missing TVR, TSI or CID fatal.
                // Other transaction types simply carry null for these values.
                bool isSale = txnData.TransactionType == "sale";

                // Check whether Terminal Verification Results is received
                Parameter? param = tags.GetParameter("95");
                // If the tag's value is not a byte array, the cast throws. The catch below then
                // reports it as InvalidResponse.
                byte[] tvr;
                if (param == null || param.Value == null)
                {
                    if (isSale)
                        return ProcessFirstGenAcError(cardData, CommandStatusType.InvalidResponse, "TVR tag 95 is missing in the 1st GEN AC results", l.TransactionError, l);

                    tvr = null;
                }
                else
                    tvr = (byte[])param.Value;

                // Check whether Transaction Status Information is received
                param = tags.GetParameter("9B");
                // This follows the same rule as TVR: missing for a sale aborts, otherwise the
                // value becomes null.
                byte[] tsi;
                if (param == null || param.Value == null)
                {
                    if (isSale)
                        return ProcessFirstGenAcError(cardData, CommandStatusType.InvalidResponse, "TSI tag 9B is missing in the 1st GEN AC results", l.TransactionError, l);

                    tsi = null;
                }
                else
                    tsi = (byte[])param.Value;

                // This follows the same rule for CID: a sale aborts without it, and other types
                // return null.
                param = tags.GetParameter("9F27");
                byte[] cid;
                if (param == null || param.Value == null)
                {
                    if (isSale)
                        return ProcessFirstGenAcError(cardData, CommandStatusType.InvalidResponse, "CID tag 9F27 is missing in the 1st GEN AC results", l.TransactionError, l);

                    cid = null;
                }
                else
                    cid = (byte[])param.Value;

                // Set PIN status (in case the cardholder verification method is online PIN)
                PinResultType pinStatus = GetPinStatus(tags);

                // Set the sig flag
                bool sigFlag = (tags.GetParameter("1002") is Parameter param3
                                && param3.Value is byte[] b3
                                && b3.Length > 0)
                    ? (b3[0] == '1')
                    : false;

                // When tag 100E is present, its bytes are decoded as ASCII. A value that is null
                // or not a byte array throws here and ends in the catch below.
                string langCode = tags.GetParameter("100E") is Parameter param4
                    ? Encoding.ASCII.GetString((byte[])param4.Value)
                    : null;

                // Get encrypted pin data (in case the cardholder verification method is online PIN).
                EncryptedPinData encPinData = GetOnlinePinDataFromTags(pinStatus, tags);

                // A null encPinData means there is no online PIN data and is not an error. Only a
                // non-completed result from the PIN lookup aborts, and it keeps its own code and
                // message.
                if (encPinData != null && encPinData.Result.IsNotCompleted)
                    return ProcessFirstGenAcError(cardData, encPinData.Result.Code, encPinData.Result.Message, l.TransactionError, l);

                // Format result value
                string pinKsn = encPinData?.PinKsn;
                // The KSN and block stay null when no PIN data was produced.
                string pinBlock = encPinData?.PinBlock;

                // Tags whose IDs start with "10" or "90" do not appear individually.
                // GetPreparedTags folds them into a single DF7F entry.
                return new TransactionInitiationResponse
                {
                    Result = ResultType.Completed,
                    ResponseCode = CardReadResultType.Success,
                    SignatureFlag = sigFlag,
                    LanguageCode = langCode,
                    PinResult = pinStatus,
                    PinKsn = pinKsn,
                    PinBlock = pinBlock,
                    TVR = tvr,
                    TSI = tsi,
                    CID = cid,
                    Tags = GetPreparedTags(tags)
                };
            }
            catch (Exception ex)
            {
                // Any exception, including the casts above, is reported as InvalidResponse with
                // the exception message after the same device reset path.
                return ProcessFirstGenAcError(cardData, CommandStatusType.InvalidResponse, ex.Message, l.TransactionError, l);
            }
        }

        /// <summary>
        /// Keeps the other tags in their original order and appends one DF7F parameter. Its string
        /// value is made of "id=ASCII value" pairs joined by '|'. For example, tags 95, 1002="1",
        /// 9F27 and 1004="C" become 95, 9F27, DF7F="1002=1|1004=C". The check is an ordinal prefix
        /// test, so 9F27 stays and 9004 would be folded.
        /// </summary>
        private static List<Parameter> GetPreparedTags(IEnumerable<Parameter> tags)
        {
            var resultTags = new List<Parameter>();
            var overrideTags = new List<Parameter>();

            foreach (var tag in tags)
            {
                // We should send it back to POS via tag DF7F format: "tag=value" separated by '|', where tag and value are ASCII strings. For example: "1004=C"
                if (tag.Id.StartsWith("10", StringComparison.Ordinal) || tag.Id.StartsWith("90", StringComparison.Ordinal))
                    overrideTags.Add(tag);
                else
                    resultTags.Add(tag);
            }

            // DF7F is added only when at least one tag was folded. Each folded value must be a
            // non-null byte array, or the cast or GetString throws.
            if (overrideTags.Count != 0)
                resultTags.Add(new Parameter("DF7F",
                    string.Join("|", overrideTags.Select(tag => tag.Id + "=" + Encoding.ASCII.GetString((byte[])tag.Value)))));

            return resultTags;
        }

        /// <summary>
        /// The device steps run in a chain: soft reset, a card removal wait for contact EMV only,
        /// then showing deviceMessage. Each step runs only if the previous one completed.
        /// ResponseCode is Error on both return paths.
        /// </summary>
        private TransactionInitiationResponse ProcessFirstGenAcError(CardData cardData, CommandStatusType code, string posMessage, string deviceMessage, Locale locale)
        {
            ResultType rt = SoftReset(SoftResetType.StopActionDoNotDisplayOffline);

            if (rt.IsCompleted)
            {
                // A null cardData, and any entry mode other than contact EMV, skip the card
                // removal wait.
                if (cardData != null && cardData.PosEntryMode == CardEntryMode.ContactEmv)
                    rt = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);

                if (rt.IsCompleted)
                    rt = ShowStatusAndDelay(locale.FormSeveralLines, deviceMessage, locale);
            }


            // A failed device step is returned in place of the caller's code and posMessage, so
            // the caller then sees the device failure.
            if (!rt.IsCompleted)
            {
                return new TransactionInitiationResponse
                {
                    Result = rt,
                    ResponseCode = CardReadResultType.Error
                };
            }

            return new TransactionInitiationResponse
            {
                Result = new ResultType { Code = code, Message = posMessage },
                ResponseCode = CardReadResultType.Error
            };
        }

        /// <inheritdoc />
        public override TransactionCompletionResponse TransactionCompletion(TransactionData txnData, CardData cardData,
            TransactionResult transactionResult, decimal approvedAmount, List<Parameter> tagsFromHost)
        {
            // This is assigned inside the conditions below. Each path reads it only after
            // assigning it.
            ResultType result;
            try
            {
                Log.WriteTrace("RalteRenApi.TransactionCompletion: Starting.");

                var locale = txnData.SelectedLocale;
                // This stays null unless the transaction was approved and the host reply block
                // below runs. When it is set, the tags are restored near the end.
                Parameter[] oldTags = null;

                // Because && short-circuits, the partial approval screen is only shown for
                // ApprovedPartially. If it fails, nothing has been sent to the terminal yet.
                if (transactionResult == TransactionResult.ApprovedPartially &&
                    (result = ProcessPartialApproval(approvedAmount, locale)).IsNotCompleted)
                {
                    return new TransactionCompletionResponse { Result = result };
                }

                string transactionType = txnData.TransactionType;
                bool isSale = transactionType == "sale";
                bool isAuth = transactionType == "auth";
                bool isLoad = transactionType == "load";
                bool isCredit = transactionType == "credit";

                var cardType = CardTypeToPaymentType(cardData.DetectedCardType);
                // Debit cards follow the debit refund setting, and every other card type follows
                // the credit setting.
                bool refundNonEmvFlow = cardType == PaymentType.Debit
                    ? !txnData.IsFullEmvRefundFlowOnDebit
                    : !txnData.IsFullEmvRefundFlowOnCredit;

                // && binds tighter than ||, so a credit goes through the host reply step only with
                // a full EMV refund flow or contactless EMV entry. For example, a contact EMV
                // credit with the non-EMV refund flow skips this block.
                if (isSale || isAuth || isLoad ||
                    isCredit && (!refundNonEmvFlow || cardData.PosEntryMode == CardEntryMode.ContactlessEmv))
                {
                    // A null list is replaced so that AddModifiedArcIngenicoTag has a list to
                    // append its fallback tag to. A non-null caller list is modified in place.
                    if (tagsFromHost == null)
                        tagsFromHost = new List<Parameter>();

                    AddModifiedArcIngenicoTag(cardData, transactionResult, tagsFromHost);

                    Log.WriteTrace("RalteRenApi.TransactionCompletion: SendAuthResponseToTerminal.");
                    // Inside the lock, the event is checked without blocking. When it is signalled
                    // and IsReceived3305 is false, it is reset, so an earlier signal does not end
                    // the wait below. For an Approved result, a copy of the current tags is also
                    // taken here.
                    lock (TransactionContextLock)
                    {
                        if (TransactionContext.AuthConfirmEvent.WaitOne(0))
                        {
                            if (!TransactionContext.IsReceived3305)
                                TransactionContext.AuthConfirmEvent.Reset();
                        }

                        // Copy a link when transaction approved to set new tags
                        if (transactionResult == TransactionResult.Approved)
                            oldTags = TransactionContext.EmvTags.Select(tag => new Parameter(tag.Id, tag.Value)).ToArray();
                    }

                    // A host ARC of exactly two zero bytes is rewritten as 0x30 0x30, which is
                    // ASCII "00", before the reply is sent. Other lengths and values pass through
                    // as they are.
                    var hostArc = tagsFromHost.GetParameterValue<byte[]>("8A");
                    if (hostArc != null && hostArc.Length == 2 && hostArc[0] == 0x00 && hostArc[1] == 0x00)
                    {
                        hostArc[0] = 0x30;
                        hostArc[1] = 0x30;
                    }

                    // If the send fails, the method returns at once, so the event wait and the tag
                    // reads are skipped.
                    ResultType rtAuth = SendAuthResponseToTerminal(tagsFromHost);

                    if (rtAuth.IsNotCompleted)
                    {
                        Log.WriteTrace("RalteRenApi.TransactionCompletion: SendAuthResponseToTerminal failed; " + rtAuth);
                        return new TransactionCompletionResponse { Result = rtAuth };
                    }

                    Log.WriteTrace("RalteRenApi.TransactionCompletion: TransactionContext.AuthConfirmEvent.Wait.");
                    // After the wait, a lost connection or a cancelled transaction is reported
                    // instead of reading the tags.
                    WaitForEvent(TransactionContext.AuthConfirmEvent, "TransactionContext.AuthConfirmEvent");
                    Log.WriteTrace("RalteRenApi.TransactionCompletion: TransactionContext.AuthConfirmEvent.Wait finished.");

                    if (!Comm.IsConnected || IsConnectionError)
                    {
                        return new TransactionCompletionResponse
                        {
                            Result = new ResultType {Code = CommandStatusType.ConnectionLost, Message = locale.PosDeviceConnectionLost}
                        };
                    }

                    if (TransactionContext.State.IsTransactionCancelled)
                    {
                        return new TransactionCompletionResponse
                        {
                            Result = new ResultType {Code = CommandStatusType.Cancelled, Message = locale.PosTransactionCancelled}
                        };
                    }
                }

                // Every contactless EMV transaction runs this step, whatever its type, even when
                // the host reply block was skipped.
                if (cardData.PosEntryMode == CardEntryMode.ContactlessEmv && (result = OnClessEmvStepU(cardData, transactionResult)).IsNotCompleted)
                {
                    return new TransactionCompletionResponse { Result = result };
                }

                // For sale, auth and load, the card read must have ended with GoodRead.
                // CardRemoved is reported as Cancelled, and any other exit type as InternalFailure
                // with the value in the message.
                if (isSale || isAuth || isLoad)
                {
                    if (TransactionContext.ReadCardExitType == ReadCardExitType.CardRemoved)
                    {
                        return new TransactionCompletionResponse
                        {
                            Result = new ResultType {Code = CommandStatusType.Cancelled, Message = locale.PosCardRemoved}
                        };
                    }

                    if (TransactionContext.ReadCardExitType != ReadCardExitType.GoodRead)
                    {
                        return new TransactionCompletionResponse
                        {
                            Result = new ResultType { Code = CommandStatusType.InternalFailure, Message = "Error code " + TransactionContext.ReadCardExitType }
                        };
                    }
                }

                // Missing tags never throw here. Absent required tags only log a warning and
                // return null, while TSI and DF11 are read without any warning.
                Parameter[] extraEmvTags = TransactionContext.EmvTags;

                byte[] tvr = GetTagValue(extraEmvTags, "95", "TVR tag 95 is missing in the 2st GEN AC results");
                byte[] cid = GetTagValue(extraEmvTags, "9F27", "CID tag 9F27 is missing in the 2st GEN AC results");
                byte[] ac = GetTagValue(extraEmvTags, "9F26", "AC tag 9F27 is missing in the 2st GEN AC results");
                byte[] atc = GetTagValue(extraEmvTags, "9F36", "ATC tag 9F36 is missing in the 2st GEN AC results");
                byte[] iad = GetTagValue(extraEmvTags, "9F10", "IAD tag 9F10 is missing in the 2st GEN AC results");
                byte[] arc = GetTagValue(extraEmvTags, "8A", "ARC tag 8A is missing in the 2st GEN AC results");
                byte[] tsi = GetTagValue(extraEmvTags, "9B");
                byte[] scriptResults = GetTagValue(extraEmvTags, "DF11");

                // The approved-case tag copy is restored only after the second GEN AC values have
                // been read from the current array.
                if (oldTags != null)
                {
                    lock (TransactionContextLock)
                    {
                        TransactionContext.EmvTags = oldTags;
                    }
                }

                // Return received tags
                return new TransactionCompletionResponse
                {
                    Result = ResultType.Completed,

                    TVR = tvr,
                    TSI = tsi,
                    CID = cid,
                    ARC = arc,

                    AC = ac,
                    ATC = atc,
                    IAD = iad,
                    ScriptResults = scriptResults
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes InvalidResponse with its message. The finally block logs
                // the finish on every path.
                return new TransactionCompletionResponse
                {
                    Result = new ResultType { Code = CommandStatusType.InvalidResponse, Message = ex.Message }
                };
            }
            finally
            {
                Log.WriteTrace("RalteRenApi.TransactionCompletion: Finished.");
            }
        }

        /// <summary>
        /// Chooses the resume command. Approved skips the built-in screen, and any other result
        /// runs it. The one exception is a Discover VoiceReferral for which
        /// OnClessEmvStepUDiscoverZ3 returns true, and that case skips the screen. For example,
        /// Declined runs the screen and a non-Discover VoiceReferral runs it too. The Discover
        /// check, which can show a screen, is evaluated only for Discover VoiceReferral.
        /// </summary>
        private ResultType OnClessEmvStepU(CardData cardData, TransactionResult transactionResult)
        {
            TagDataCommandType tagDataCommandType = transactionResult == TransactionResult.VoiceReferral &&
                                                    cardData.CardBrand == Brand.Discover &&
                                                    OnClessEmvStepUDiscoverZ3(cardData.SelectedLocale)
                ? TagDataCommandType.ResumeAndSkipBuiltInScreen
                : transactionResult != TransactionResult.Approved
                ? TagDataCommandType.ResumeAndRunBuiltInScreen
                : TagDataCommandType.ResumeAndSkipBuiltInScreen;

            return SetTagData(tagDataCommandType);
        }

        /// <summary>
        /// Returns true only when tag 9F71 has 2 bytes with bit 0x80 set in the second byte, and
        /// tag 1012 has 2 bytes whose second byte is '4' or '5'. For example, 9F71 = {0x00, 0x80}
        /// passes and {0x80, 0x00} fails. The screen is shown outside the lock, and its result is
        /// ignored.
        /// </summary>
        private bool OnClessEmvStepUDiscoverZ3(Locale locale)
        {
            lock (TransactionContextLock)
            {
                // Check 'Offline Transaction predetermined to Fail' (9F71 = 0x80).
                if (!(TransactionContext.EmvTags.GetParameter("9F71") is Parameter param8)
                    || !(param8.Value is byte[] b8)
                    || b8.Length != 2
                    || (b8[1] & 0x80) == 0)
                {
                    return false;
                }

                // Check the read card result code (1012).
                if (!(TransactionContext.EmvTags.GetParameter("1012") is Parameter param9)
                    || !(param9.Value is byte[] b9)
                    || b9.Length != 2)
                {
                    return false;
                }

                // The byte is compared with the characters '4' and '5', that is 0x34 and 0x35, not
                // with the numbers 4 and 5.
                byte lowByte = b9[1];
                if (lowByte != '4' && lowByte != '5')
                {
                    return false;
                }
            }

            // Display UI.
            ShowStatusAndDelay(
                locale.FormSeveralLines,
                locale.TryAnotherInterface,
                locale
            );

            return true;
        }

        /// <summary>
        /// Clears the line items first and returns early if that fails. A screen at least two lines
        /// tall shows the message and the amount, while a shorter screen shows only the amount. The
        /// amount gets two decimals with a "$" prefix, so 12.5 shows as "$12.50", using the current
        /// culture's separator.
        /// </summary>
        private ResultType ProcessPartialApproval(decimal approvedAmount, Locale locale)
        {
            var result = SoftReset(SoftResetType.ClearLineItem);
            if (result.IsNotCompleted)
                return result;

            const int MinLinesForAmountDisplay = 2;
            var height = RalteRenConfig.DeviceScreen.Height;
            return height >= MinLinesForAmountDisplay
                ? DisplayLines(new[]
                {
                    new LineItem { Left = locale.ApprovedPartiallyMessage },
                    new LineItem { Left = locale.ApprovedAmount, Right = $"${approvedAmount:F2}" }
                })
                : DisplayLines(new[]
                {
                    new LineItem { Left = locale.ApprovedAmount, Right = $"${approvedAmount:F2}" }
                });
        }

        /// <summary>
        /// Never throws by itself. A present tag whose value is not a byte array yields null
        /// silently. A missing tag yields null and logs a warning only when errorMessage is given.
        /// </summary>
        private byte[] GetTagValue(IEnumerable<Parameter> tags, string tagId, string errorMessage = null)
        {
            Parameter? parameter = tags.GetParameter(tagId);
            if (parameter != null)
                return parameter.Value as byte[];

            if (errorMessage != null)
                Log.Write($"GetTagValue: Warning: {errorMessage}.", Logger.RecordType.Information);

            return null;
        }

        /// <summary>
        /// When the host sent no 8A tag, one fallback tag is appended. For VoiceReferral it is 1004
        /// with a single zero byte, and otherwise it is 1011 with the result's ARC bytes. The
        /// passed list is modified.
        /// </summary>
        private static void AddModifiedArcIngenicoTag(CardData cardData, TransactionResult transactionResult,
            List<Parameter> tagsFromHost)
        {
            byte[] tag8A = null;
            Parameter? param8A = tagsFromHost.GetParameter("8A");
            if (param8A == null)
            {
                // Add my own tag in case host did not return 8A.
                tagsFromHost.Add(transactionResult == TransactionResult.VoiceReferral
                    ? new Parameter("1004", new byte[1])
                    : new Parameter("1011", transactionResult.ToArcBytes()));
            }
            else
            {
                // Handle 8A as I will be changing it.
                tag8A = param8A.Value as byte[];
            }

            // For null cardData or contactless EMV, the fallback tag may already have been added,
            // but the 8A rewrite is skipped.
            if (cardData == null || cardData.PosEntryMode == CardEntryMode.ContactlessEmv)
                return;

            // An ASCII "55" ARC has its first byte set to '0', which gives "05". Any other value
            // or length is left unchanged.
            if (tag8A != null && tag8A.Length == 2 && tag8A[0] == '5' && tag8A[1] == '5')
                tag8A[0] = (byte)'0';
        }

        /// <inheritdoc/>
        public override ResultType ProcessTransactionResult(TransactionData txnData, CardData cardData,
            TransactionResult txnResult, string deviceMessage, bool emvFlowBypassedToCapturePin,
            DeviceTransactionReply serverResponse = null, List<Parameter> hostTags = null)
        {
            // The steps run in a fixed order: host reply processing when serverResponse is given,
            // then an optional tone, then the ending for the entry mode. A failed step returns its
            // result at once.
            try
            {
                Log.WriteTrace("RalteRenApi.ProcessTransactionResult: Starting.");

                var locale = txnData.SelectedLocale;
                // This is taken before the host processing and the tone, so the later delay is
                // measured from the start of this method.
                DateTime endCardReadTime = DateTime.UtcNow;
                ResultType result;

                // Process response got from the card issuer bank (by the Host)
                if (serverResponse != null)
                {
                    result = FinishSequence(txnData, cardData, txnResult, serverResponse, deviceMessage, emvFlowBypassedToCapturePin, hostTags);

                    if (result.IsNotCompleted)
                        return result;
                }

                var posEntryMode = cardData.PosEntryMode;

                // A tone failure aborts the flow before any status is shown.
                if (IsBeepOnResult(txnData, cardData, txnResult, emvFlowBypassedToCapturePin))
                {
                    result = SoundTone(txnResult.IsApproved() ? ToneType.Approval : ToneType.Error);
                    if (result.IsNotCompleted)
                        return result;
                }

                // For contactless entry without quick chip, only Error continues. After the delay
                // it falls through to the final ShowStatus, since the contact branch does not
                // apply.
                if (posEntryMode == CardEntryMode.ContactlessEmv && !cardData.IsQuickChip)
                {
                    if (txnResult != TransactionResult.Error)
                        return ResultType.Completed;

                    DelayAfterShowingTxnStatus(endCardReadTime);
                }

                // For contact entry without quick chip, only Error and Declined wait for the card
                // to be removed and then show the status. If the removal wait fails, its result is
                // returned without a screen.
                if (posEntryMode == CardEntryMode.ContactEmv && !cardData.IsQuickChip)
                {
                    if (txnResult != TransactionResult.Error &&
                        txnResult != TransactionResult.Declined)
                        return ResultType.Completed;

                    result = WaitForCardRemoval(false, Config.TransConfig.CardRemovalStatusCheckInterval);
                    return result.IsCompleted
                        ? ShowStatus(locale.FormSeveralLines, deviceMessage, locale)
                        : result;
                }

                // All other paths, such as MSR, keyed and quick chip, end by showing
                // deviceMessage.
                return ShowStatus(locale.FormSeveralLines, deviceMessage, locale);
            }
            finally
            {
                Log.WriteTrace("RalteRenApi.ProcessTransactionResult: Finished.");
            }
        }

        /// <summary>
        /// A configuration setting turns tones off entirely. Otherwise the decision depends on the
        /// entry mode, and entry modes without a case never beep.
        /// </summary>
        private bool IsBeepOnResult(TransactionData txnData, CardData cardData, TransactionResult txnResult, bool emvFlowBypassedToCapturePin)
        {
            if (!Config.TransConfig.IsSoundOnTransactionResult)
                return false;

            switch (cardData.PosEntryMode)
            {
                case CardEntryMode.ContactEmv:
                    if (cardData.IsQuickChip)
                    {
                        // Beep all time for quick chip
                        return true;
                    }

                    // Beep only for the refund non-EMV flow.
                    if (txnData.TransactionType != "credit")
                        return false;

                    // This uses the same debit-versus-credit choice as TransactionCompletion, so
                    // contact credits beep only on the non-EMV refund flow.
                    var cardType = CardTypeToPaymentType(cardData.DetectedCardType);
                    bool refundNonEmvFlow = cardType == PaymentType.Debit
                        ? !txnData.IsFullEmvRefundFlowOnDebit
                        : !txnData.IsFullEmvRefundFlowOnCredit;

                    return refundNonEmvFlow;
                case CardEntryMode.ContactlessEmv:
                    // Contactless beeps for ApprovedByChip, ApprovedPartially or VoiceReferral, or
                    // when the EMV flow was bypassed to capture a PIN.
                    return txnResult == TransactionResult.ApprovedByChip
                           || txnResult == TransactionResult.ApprovedPartially
                           || txnResult == TransactionResult.VoiceReferral
                           || emvFlowBypassedToCapturePin;
                case CardEntryMode.Msr:
                case CardEntryMode.Keyed:
                case CardEntryMode.Unknown:
                    // MSR, keyed and unknown entry always beep when tones are enabled.
                    return true;
                default:
                    return false;
            }
        }
    }
}
