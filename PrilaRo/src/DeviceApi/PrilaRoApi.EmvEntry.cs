/*
 * Sends signature-capture, card-entry and EMV-tag commands to a payment device and turns the
 * replies into result objects. Each operation comes as a pair. The synchronous method runs the
 * async one on the thread pool, blocks on its Result, and rethrows the first inner exception in
 * place of the AggregateException. The async method checks or converts its inputs and builds named
 * Parameters. It passes them, with a command id and an optional response handler, to
 * ProcessCommand. It then reads the last typed response from the returned command, or builds a
 * result holding only the command's status when there is no response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using Parameter = DeviceFramework.CommonTypes.Parameter;

namespace PrilaRo.DeviceApi
{
    public partial class PrilaRoApi : IDisposable
    {
        #region Sync API

        #region Signature Box

        /// <summary>
        /// Blocks the caller until SetSignatureCaptureParamsAsync completes. Task.Run starts the
        /// async work on a pool thread, which has no synchronization context, so blocking on
        /// task.Result here does not wait on a continuation that needs the calling thread.
        /// </summary>
        public ResultType SetSignatureCaptureParams(
            int signBeginTimeout,
            int afterSignTimeout,
            bool eraseOnFirstPenDown,
            bool isLittleEndian,
            SignatureFormat signFormat,
            int signResolution = 0)
        {
            try
            {
                // The using block disposes the task only after Result has been read, and Result is
                // read only once the task has finished.
                using (var task = Task.Run(async () => { return await SetSignatureCaptureParamsAsync(signBeginTimeout, afterSignTimeout, eraseOnFirstPenDown,
                                                                                                     isLittleEndian, signFormat, signResolution); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                // task.Result wraps any failure in an AggregateException, so the first inner
                // exception is rethrown to give callers the original exception type, such as
                // ArgumentException.
                throw aex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Both timeouts must be 0 to 300 and the resolution 0 to 100. An out-of-range value comes
        /// back as an InternalFailure result rather than an exception, and in that case nothing is
        /// sent to the device.
        /// </summary>
        public async Task<ResultType> SetSignatureCaptureParamsAsync(
            int signBeginTimeout,
            int afterSignTimeout,
            bool eraseOnFirstPenDown,
            bool isLittleEndian,
            SignatureFormat signFormat,
            int signResolution = 0)
        {
            try
            {
                // Each range check throws, and the single catch below formats all of them the same
                // way, so a new check only needs its own throw line.
                try
                {
                    if (signBeginTimeout < 0 || signBeginTimeout > 300)
                        throw new ArgumentOutOfRangeException("signBeginTimeout", signBeginTimeout, "0 - 300");

                    if (afterSignTimeout < 0 || afterSignTimeout > 300)
                        throw new ArgumentOutOfRangeException("afterSignTimeout", afterSignTimeout, "0 - 300");

                    if (signResolution < 0 || signResolution > 100)
                        throw new ArgumentOutOfRangeException("signResolution", signResolution, "0 - 100");
                }
                catch (ArgumentOutOfRangeException aex)
                {
                    // For signBeginTimeout = 301 the text reads "The parameter 'signBeginTimeout',
                    // with the value of '301' is out of the acceptable range of 0 - 300". The
                    // framework may append the parameter name and actual value to aex.Message
                    // after the range text.
                    return new ResultType()
                    {
                        Code = CommandStatusType.InternalFailure,
                        Message = String.Format("The parameter '{0}', with the value of '{1}' is out of the acceptable range of {2}.", aex.ParamName, aex.ActualValue, aex.Message)
                    };
                }

                // The two booleans are sent as the strings "1" or "0", while the timeouts and
                // resolution are sent as ints. SaveMode carries the numeric value of the
                // SignatureFormat enum, not its name.
                var paramList = new List<Parameter>
                {
                    new Parameter("SigningBeginTimeout", signBeginTimeout),
                    new Parameter("AfterSigningTimeout", afterSignTimeout),
                    new Parameter("DisplayMode", eraseOnFirstPenDown ? "1" : "0"),
                    new Parameter("Endianness", isLittleEndian ? "1" : "0"),
                    new Parameter("Resolution", signResolution),
                    new Parameter("SaveMode", (int)signFormat)
                };

                // Command "S03" is sent with no response handler and no extra commands, so only
                // the status in Result is returned to the caller.
                return (await ProcessCommand("SetSignatureCaptureParamsAsync", "S03", null, false, 0, null, paramList.ToArray())).Result;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Synchronous form of SetSignatureCaptureBoxAsync. It uses the same Task.Run, blocking and
        /// unwrapping pattern as SetSignatureCaptureParams.
        /// </summary>
        public ResultType SetSignatureCaptureBox(
            int startX,
            int startY,
            int endX,
            int endY,
            bool clearArea = true)
        {
            try
            {
                using (var task = Task.Run(async () => { return await SetSignatureCaptureBoxAsync(startX, startY, endX, endY, clearArea); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Each coordinate is only checked to be zero or greater. For example, startX = -5 returns
        /// InternalFailure with the range text "0 - N", and no command is sent.
        /// </summary>
        public async Task<ResultType> SetSignatureCaptureBoxAsync(
            int startX,
            int startY,
            int endX,
            int endY, 
            bool clearArea = true)
        {
            try
            {
                // The catch turns any of the four range errors into the same message format used
                // by SetSignatureCaptureParamsAsync.
                try
                {
                    if (startX < 0)
                        throw new ArgumentOutOfRangeException("startX", startX, "0 - N");

                    if (startY < 0)
                        throw new ArgumentOutOfRangeException("startY", startY, "0 - N");

                    if (endX < 0)
                        throw new ArgumentOutOfRangeException("endX", endX, "0 - N");

                    if (endY < 0)
                        throw new ArgumentOutOfRangeException("endY", endY, "0 - N");
                }
                catch (ArgumentOutOfRangeException aex)
                {
                    return new ResultType()
                    {
                        Code = CommandStatusType.InternalFailure,
                        Message = String.Format("The parameter '{0}', with the value of '{1}' is out of the acceptable range of {2}.", aex.ParamName, aex.ActualValue, aex.Message)
                    };
                }

                // The coordinates go out as ints in the order start X, start Y, end X, end Y.
                // clearArea is sent as "1" or "0".
                var paramList = new List<Parameter>
                {
                    new Parameter("StartX", startX),
                    new Parameter("StartY", startY),
                    new Parameter("EndX", endX),
                    new Parameter("EndY", endY),
                    new Parameter("ClearAreaFlag", clearArea ? "1" : "0")
                };

                // Command "S04" has no response handler, so the caller gets only the status of the
                // command.
                return (await ProcessCommand("SetSignatureCaptureBoxAsync", "S04", null, false, 0, null, paramList.ToArray())).Result;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Synchronous form of GetSignatureDataAsync. It returns the same status and byte-array
        /// tuple.
        /// </summary>
        public Tuple<ResultType, byte[]> GetSignatureData(string disclaimerText = null)
        {
            try
            {
                using (var task = Task.Run(async () => { return await GetSignatureDataAsync(disclaimerText); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Returns the signature bytes that OnSignatureDataReceived stored on the command. The byte
        /// array is null whenever the command did not complete or produced no data.
        /// </summary>
        public async Task<Tuple<ResultType, byte[]>> GetSignatureDataAsync(string disclaimerText = null)
        {
            try
            {
                IList<Parameter> lParams = new List<Parameter>();

                // A null or empty disclaimer sends no DisclaimerText parameter at all, rather than
                // an empty one.
                if (!string.IsNullOrEmpty(disclaimerText))
                    lParams.Add(new Parameter("DisclaimerText", disclaimerText));

                // The extra-commands argument here is a one-element array whose only entry is
                // null.
                ICommand command = await ProcessCommand("GetSignatureDataAsync", "S00_GET_SIGNATURE", OnSignatureDataReceived, false, 0, new ICommand[1], lParams.ToArray());

                // When the command did not complete, its own status is returned with null data, so
                // callers can tell a device or timeout outcome apart from a missing payload.
                if (command.Result.IsNotCompleted)
                    return new Tuple<ResultType, byte[]>(command.Result, null);

                var lastResp = command.GetLastResponse<byte[]>();

                // A completed command with no stored byte[] response is reported as
                // InternalFailure with no message, even if the command's own status was
                // successful.
                if (lastResp == null)
                    return new Tuple<ResultType, byte[]>(new ResultType() { Code = CommandStatusType.InternalFailure }, null);
                else
                    return new Tuple<ResultType, byte[]>(command.Result, lastResp);
            }
            finally
            {
            }
        }

        #endregion

        #region EMV Entry

        /// <summary>
        /// Synchronous form of EnableEmvEntryAsync. Exceptions thrown by the async method, such as
        /// the ApplicationException for a bad tag, reach the caller unwrapped.
        /// </summary>
        public CardEntryResult EnableEmvEntry(int timeoutSeconds,
                                              decimal amount,
                                              decimal amountOther,
                                              string languageCode = "1",
                                              TransType transType = TransType.Sale,
                                              TransType ctlsTransType = TransType.Disabled,
                                              IEnumerable<string> emvTags = null)
        {
            try
            {
                using (var task = Task.Run(async () => { return await EnableEmvEntryAsync(timeoutSeconds, amount, amountOther, languageCode, transType, ctlsTransType, emvTags); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Requests EMV Transaction and waits for TC or AAC.
        /// </summary>
        /// <param name="amount">Transaction amount.</param>
        /// <param name="amountOther">Other amount.</param>
        /// <returns>Transaction result object.</returns>
        public async Task<CardEntryResult> EnableEmvEntryAsync(int timeoutSeconds,
                                                               decimal amount,
                                                               decimal amountOther,
                                                               string languageCode = "1",
                                                               TransType transType = TransType.Sale,
                                                               TransType ctlsTransType = TransType.Disabled,
                                                               IEnumerable<string> emvTags = null)
        {
            try
            {
                // DateTime.Now is read once and the same value is used for both the Date and Time
                // parameters, so the two can never disagree, for example across midnight.
                var date = DateTime.Now;

                // Unlike AcceptCardAsync, this method does no range checks and no BCD conversion
                // here. Amounts go out as decimals, and the enums go out as their numeric values.
                var paramList = new List<Parameter>
                {
                    new Parameter("Timeout", timeoutSeconds),
                    new Parameter("Date", date),
                    new Parameter("Time", date),
                    new Parameter("TransactionType", (int)transType),
                    new Parameter("Amount", amount),
                    new Parameter("AmountOther", amountOther),
                    new Parameter("CtlsTransType", (int)ctlsTransType),
                    new Parameter("LanguageCode", languageCode)
                };

                // Tags arrive as hex strings and are sent as ints. For example, "9F26" converts to
                // 0x9F26 = 40742. A null list sends no TagId parameters.
                if (emvTags != null)
                {
                    foreach (var tag in emvTags)
                    {
                        try
                        {
                            // Convert.ToInt32 with base 16 throws on text that is not hex, such as
                            // "ZZ", and on values wider than 32 bits.
                            paramList.Add(new Parameter("TagId", Convert.ToInt32(tag, 16)));
                        }
                        catch (Exception ex)
                        {
                            // Unlike the other validations in this document, a bad tag throws
                            // instead of returning an error result. The exception escapes before
                            // any command is sent.
                            throw new ApplicationException(string.Format("The tag id '{0}' specified in the parameters to EnableEmvEntry cannot me converted to int. Message: {1}", tag, ex.Message));
                        }
                    }
                }

                // Command "C30" is parsed by OnC30Response. A "72_WITH_RESPONSE" command built
                // with empty CommandParams and Config.AcceptCardCancelResponseTimeout is passed
                // alongside it as the extra command.
                var result = await ProcessCommand("EnableEmvEntryAsync", "C30", OnC30Response, false, 0,
                    new ICommand[] { BinaryParser.CreateCommand(id: "72_WITH_RESPONSE",
                                                                cmdParams: new CommandParams(),
                                                                responseTimeout: Config.AcceptCardCancelResponseTimeout) },
                    paramList.ToArray());

                // If no CardEntryResult response was stored, a new one is built that carries only
                // the command status, so the caller never receives null.
                var resp = result.GetLastResponse<CardEntryResult>();

                if (resp == null)
                {
                    resp = new CardEntryResult();
                    resp.Result = result.Result;
                }

                return resp;
            }
            finally
            {
            }
        }

        #endregion

        #region Update Accept Card

        /// <summary>
        /// Synchronous form of AcceptCardAsync. Its validation failures come back as
        /// CardEntryResult objects, not exceptions.
        /// </summary>
        public CardEntryResult AcceptCard(int timeoutSeconds,
                                          decimal amount,
                                          decimal amountOther,
                                          bool isEmvEnabled,
                                          bool isSwipeEnabled,
                                          bool isCtlsEnabled,
                                          bool isQuickChipEnabled = false,
                                          byte languageCode = 1,
                                          MerchantDecisionType merchantDecision = MerchantDecisionType.RequestTC,
                                          TransType transType = TransType.Sale,
                                          TransType ctlsTransType = TransType.Disabled,
                                          IEnumerable<int> emvTags = null)
        {
            try
            {
                using (var task = Task.Run(async () => { return await AcceptCardAsync(timeoutSeconds, amount, amountOther, isEmvEnabled, isSwipeEnabled, isCtlsEnabled, isQuickChipEnabled, 
                                                                                      languageCode, merchantDecision, transType, ctlsTransType, emvTags); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Waits for the card read results or cancellation of the accept card prompt.
        /// </summary>
        /// <param name="amount">Amount to set the device with.</param>
        /// <param name="amountOther">Amount to set the device with.</param>
        /// <param name="isEmvEnabled">Sets whether card can be inserted into the device.</param>
        /// <param name="isSwipeEnabled">Sets whether card mag stripe can be scanned.</param>
        /// <param name="isCtlsEnabled">Sets whether card can be tapped against the device and continue with the transaction.</param>
        /// <param name="isQuickChipEnabled">Quick chip indicates whether card taped takes priority over any other interface.</param>
        /// <param name="transType">This sets the initial transaction type when it starts. Typically card is tapped and EMV Mag stripe is sent back the host</param>
        /// <param name="ctlsTransType">This sets the transaction type in the case of contactless when the card is EMV ready in the card. This means the device will return C30</param>
        public async Task<CardEntryResult> AcceptCardAsync(int timeoutSeconds,
                                                           decimal amount,
                                                           decimal amountOther,
                                                           bool isEmvEnabled,
                                                           bool isSwipeEnabled,
                                                           bool isCtlsEnabled,
                                                           bool isQuickChipEnabled = false,
                                                           byte languageCode = 1,
                                                           MerchantDecisionType merchantDecision = MerchantDecisionType.RequestTC,
                                                           TransType transType = TransType.Sale,
                                                           TransType ctlsTransType = TransType.Disabled,
                                                           IEnumerable<int> emvTags = null)
        {
            try
            {
                // With quick chip on, the amount is replaced by 1.00, giving 100 cents, whatever
                // was passed in. Otherwise, for example, 12.34 becomes 1234.00.
                var amtInCents = (isQuickChipEnabled ? 1.00m : amount) * 100;

                // Formatting with "0" and the invariant culture gives plain digits with no
                // separators, such as "1234". Any fraction of a cent is rounded away by the format
                // rather than rejected.
                ParsingResults amtConv = DataConverters.StringToPackedBcd(amtInCents.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                // A conversion error returns InvalidRequest with CardReadResult set to Error
                // before any command is sent. The same applies to the three checks that follow.
                if (amtConv.IsError)
                    return new CardEntryResult() { Result = new ResultType() { Code = CommandStatusType.InvalidRequest, Message = "Amount cannot be converted for the use in the payment request" }, CardReadResult = CardReadResultType.Error };

                // The other amount is always taken as given, even when quick chip replaces the
                // main amount.
                ParsingResults amtOtherConv = DataConverters.StringToPackedBcd((amountOther * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                if (amtOtherConv.IsError)
                    return new CardEntryResult() { Result = new ResultType() { Code = CommandStatusType.InvalidRequest, Message = "Amount Other cannot be converted for the use in the payment request" }, CardReadResult = CardReadResultType.Error };

                // The timeout travels as a single byte in tag 9FA030, so 255 is the largest
                // accepted value.
                if (timeoutSeconds > 255)
                    return new CardEntryResult() { Result = new ResultType() { Code = CommandStatusType.InvalidRequest, Message = "Timeout value cannot be greater than 255" }, CardReadResult = CardReadResultType.Error };

                if (languageCode > 3)
                    return new CardEntryResult() { Result = new ResultType() { Code = CommandStatusType.InvalidRequest, Message = "Language code is specified incorrectly acceptable values is 1, 2 or 3" }, CardReadResult = CardReadResultType.Error };

                // The allowed card interfaces are packed into one byte: swipe is 0x01, contactless
                // is 0x02 and chip is 0x04. For example, chip plus swipe gives 0x05, and all three
                // give 0x07.
                byte acceptTypes = 0x00;

                if (isSwipeEnabled)
                    acceptTypes = (byte)(acceptTypes | 0x01);

                if (isCtlsEnabled)
                    acceptTypes = (byte)(acceptTypes | 0x02);

                if (isEmvEnabled)
                    acceptTypes = (byte)(acceptTypes | 0x04);

                // The values are keyed by TLV tag. 9F02 and 9F03 are the EMV amount tags and 9C
                // the transaction type. Each BCD amount goes through PadLeft(0, 6), so 12.34
                // becomes 00 00 00 00 12 34.
                var paramList = new List<Parameter>
                {
                    new Parameter("9F02", ((byte[])amtConv.Data).PadLeft(0, 6)),
                    new Parameter("9F03", ((byte[])amtOtherConv.Data).PadLeft(0, 6)),
                    new Parameter("9C", new byte[] { (byte)transType }),
                    new Parameter("9FA030", new byte[] { (byte)timeoutSeconds }),
                    new Parameter("9FA031", new byte[] { languageCode,
                                                         (byte)ctlsTransType,
                                                         (byte)merchantDecision,
                                                         byte.MinValue, byte.MinValue, byte.MinValue, byte.MinValue, byte.MinValue,
                                                         (byte)(isQuickChipEnabled ? 0x01 : 0x00),
                                                         acceptTypes,
                                                         0x01 })
                };

                // Each int tag is turned into its big-endian bytes with leading zero bytes
                // dropped. On a little-endian host, 0x9F26 gives 26 9F 00 00, reversed to 00 00 9F
                // 26, trimmed to 9F 26. The results are joined as hex and parsed back into bytes,
                // so [0x9F26, 0x95] gives 9F 26 95.
                if (emvTags != null)
                {
                    // BitConverter uses host byte order, and Reverse assumes little-endian. A tag
                    // of 0 adds nothing, because all of its bytes are skipped.
                    if (!Extensions.TryParseHex(string.Join("", emvTags.Select(tag => BitConverter.GetBytes(tag).Reverse().SkipWhile(bt => bt == byte.MinValue).ToArray().ToHex())), out byte[] tags))
                        return new CardEntryResult() { Result = new ResultType() { Code = CommandStatusType.InvalidRequest, Message = "Tags received from POS has an invalid format and cannot be converted from hex to bytes" }, CardReadResult = CardReadResultType.Error };

                    // The requested tags are added under 9FA032 only when a list was supplied.
                    paramList.Add(new Parameter("9FA032", tags));
                }

                // Command "F30", parsed by OnF30Response, receives all of the tags above as one
                // TLV byte array in a single "Tags" parameter. The same cancel-timeout
                // "72_WITH_RESPONSE" command as EnableEmvEntryAsync is passed with it.
                var result = await ProcessCommand("AcceptCardAsync", "F30", OnF30Response, false, 0,
                    new ICommand[] { BinaryParser.CreateCommand(id: "72_WITH_RESPONSE",
                                                                cmdParams: new CommandParams(),
                                                                responseTimeout: Config.AcceptCardCancelResponseTimeout) },
                    new Parameter("Tags", Tlv.ToTlvBytes(paramList)));

                // A missing response is replaced by a CardEntryResult that holds only the command
                // status.
                var resp = result.GetLastResponse<CardEntryResult>();

                if (resp == null)
                {
                    resp = new CardEntryResult();
                    resp.Result = result.Result;
                }

                return resp;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Synchronous form of UpdatePdolDataAsync.
        /// </summary>
        public CardEntryResult UpdatePdolData(TransType transType,
                                              decimal amount,
                                              decimal amountOther)
        {
            try
            {
                using (var task = Task.Run(async () => { return await UpdatePdolDataAsync(transType, amount, amountOther); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        public async Task<CardEntryResult> UpdatePdolDataAsync(TransType transType,
                                                               decimal amount,
                                                               decimal amountOther)
        {
            try
            {

                // Command "U00" reuses OnC30Response, so its reply is parsed into the same
                // CardEntryResult shape as EnableEmvEntryAsync. No inputs are checked before
                // sending.
                var result = await ProcessCommand("UpdatePdolDataAsync", "U00", OnC30Response, false, 0, null,
                    new Parameter("TransactionType", (int)transType),
                    new Parameter("Amount", amount),
                    new Parameter("AmountOther", amountOther));

                // When no response was stored, only the status is returned, wrapped in a new
                // CardEntryResult.
                var resp = result.GetLastResponse<CardEntryResult>();

                if (resp == null)
                {
                    resp = new CardEntryResult();
                    resp.Result = result.Result;
                }

                return resp;
            }
            finally
            {
            }
        }

        #endregion

        #region TVR TSI

        /// <summary>
        /// Synchronous form of GetEmvTagsInfoAsync.
        /// </summary>
        public Tuple<ResultType, List<Parameter>> GetEmvTagsInfo(IEnumerable<int> tagsToGet)
        {
            try
            {
                using (var task = Task.Run(async () => { return await GetEmvTagsInfoAsync(tagsToGet); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        public async Task<Tuple<ResultType, List<Parameter>>> GetEmvTagsInfoAsync(IEnumerable<int> tagsToGet)
        {
            try
            {
                // Each requested tag becomes its own "TagId" parameter for command "C36". An empty
                // list sends the command with no tags. A null list makes Select throw
                // ArgumentNullException before anything is sent.
                var command = await ProcessCommand("GetEmvTagsInfoAsync", "C36", OnC36Response, false, 0, null, tagsToGet.Select(tag => new Parameter("TagId", tag)).ToArray());

                // OnC36Response is expected to store the whole status and parameter-list tuple. If
                // it stored nothing, the command status is returned with a null list.
                var result = command.GetLastResponse<Tuple<ResultType, List<Parameter>>>();

                if (result == null)
                    return new Tuple<ResultType, List<Parameter>>(command.Result, null);
                else
                    return result;
            }
            finally
            {
            }
        }

        #endregion

        #region Legacy Methods

        /// <summary>
        /// Synchronous form of EmvTransactionRequestAsync.
        /// </summary>
        public EmvTransactionResponse EmvTransactionRequest(decimal amount,
                                                            decimal amountOther,
                                                            MerchantDecisionType merchantDecision,
                                                            bool dispCardDecision = false,
                                                            bool dispPinTryExceeded = false,
                                                            bool dispAmount = false,
                                                            bool dispAppExpired = false,
                                                            IEnumerable<int> emvTags = null)
        {
            try
            {
                using (var task = Task.Run(async () => { return await EmvTransactionRequestAsync(amount, amountOther, merchantDecision, dispCardDecision, dispPinTryExceeded,
                                                                                                 dispAmount, dispAppExpired, emvTags); }))
                {
                    return task.Result;
                }
            }
            catch (AggregateException aex)
            {
                throw aex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Sends command "C32", parsed by OnC32Response, and returns the EmvTransactionResponse it
        /// produced. If there is none, it returns a new response holding only the command status.
        /// </summary>
        public async Task<EmvTransactionResponse> EmvTransactionRequestAsync(decimal amount,
                                                            decimal amountOther,
                                                            MerchantDecisionType merchantDecision,
                                                            bool dispCardDecision = false,
                                                            bool dispPinTryExceeded = false,
                                                            bool dispAmount = false,
                                                            bool dispAppExpired = false,
                                                            IEnumerable<int> emvTags = null)
        {
            try
            {
                // IssuerRecord and AcquirerRecord are always sent as 0. The display flags go out
                // as the ints 1 or 0, unlike the "1"/"0" strings used by the signature commands.
                var paramList = new List<Parameter>
                {
                    new Parameter("Amount", amount),
                    new Parameter("AmountOther", amountOther),
                    new Parameter("IssuerRecord", 0),
                    new Parameter("AcquirerRecord", 0),
                    new Parameter("MerchantDecision", (int)merchantDecision),
                    new Parameter("DisplayCardDecision", (dispCardDecision ? 1 : 0)),
                    new Parameter("DisplayPinTryExceeded", (dispPinTryExceeded ? 1 : 0)),
                    new Parameter("DisplayAmount", (dispAmount ? 1 : 0)),
                    new Parameter("DisplayAppExpired", (dispAppExpired ? 1 : 0))
                };

                // Tags here are ints passed straight through as TagId values, not hex strings as
                // in EnableEmvEntryAsync. A null list adds none.
                if (emvTags != null)
                {
                    foreach (var tag in emvTags)
                        paramList.Add(new Parameter("TagId", tag));
                }

                var result = await ProcessCommand("EmvTransactionRequestAsync", "C32", OnC32Response, false, 0, null, paramList.ToArray());

                // GetLastResponse returns null when OnC32Response stored nothing, which triggers
                // the status-only fallback below.
                var resp = result.GetLastResponse<EmvTransactionResponse>();

                if (resp == null)
                {
                    resp = new EmvTransactionResponse();
                    resp.Result = result.Result;
                }

                return resp;
            }
            finally
            {
            }
        }

        #endregion

        #endregion
    }
}
