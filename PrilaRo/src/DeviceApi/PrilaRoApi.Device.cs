/*
 * Adapts the terminal's command methods to the framework's IDeviceApi interface. Each interface
 * member builds its arguments from HalConfig, the INI, the locale and the transaction data. It
 * then calls a command method of this same partial class and repacks the returned tuple or result
 * into the framework's response type. HalConfig is assigned by the Configuration constructor, and
 * most members read it, so an instance made through that constructor is expected. Synchronous
 * members that reach async command code block on Task.Run(...).Result. Config.PreferForms chooses
 * between XPI screens and forms for keyed entry, signature capture, restart and the closing
 * welcome screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using FenviLin;
using NorlaZa;
using DfFormProperty = DeviceFramework.FormProperty;
using DfFormListItem = DeviceFramework.FormListItem;
using DfFormEventData = DeviceFramework.FormEventData;

namespace PrilaRo.DeviceApi
{
    /// <summary>
    /// PrilaRoApi as the device API HalBase drives (PrilaRoHal creates it): each member is mapped
    /// to what PrilaRoApi already does on the Ixdara terminal. XPI screens or forms follow
    /// Config.PreferForms, as the Ixdara HAL did.
    /// </summary>
    public partial class PrilaRoApi : IDeviceApi
    {
        /// <summary>
        /// The HAL's settings: the device, transaction and processor configuration.
        /// </summary>
        private Configuration HalConfig { get; set; }

        /// <summary>
        /// A null DeviceConfig or DeviceModel makes the ?. chain yield null, and "== true" turns
        /// that into false, so an unknown model is treated as not VX.
        /// </summary>
        private bool IsVx => HalConfig.DeviceConfig?.DeviceModel?.StartsWith("VX") == true;

        /// <summary>
        /// The chained constructor receives configuration.CommConfig.Comm, so a null configuration
        /// or CommConfig throws before the body runs.
        /// </summary>
        public PrilaRoApi(Configuration configuration, IIxdaraApiConfig config, IBisyncProtocolConfig bisyncConfig, Logger log)
            : this(configuration.CommConfig.Comm, config, bisyncConfig, log)
        {
            // This is assigned after the chained constructor has finished, so that constructor
            // cannot use HalConfig.
            HalConfig = configuration;
        }

        #region Device

        /// <summary>
        /// The connect sequence (InitDeviceSequence) fills the device's make, model, serial number
        /// and versions.
        /// </summary>
        public InitDeviceResponse InitDevice()
        {
            // Item1 is the result of the connect sequence and Item2 is the list of named
            // parameters it read from the terminal.
            var init = InitDeviceSequence(HalConfig.CommConfig.SyncTimeOnConnect);
            // A failed sequence returns its result with no DeviceConfig, so the caller must check
            // Result before reading the configuration.
            if (init.Item1.IsNotCompleted)
                return new InitDeviceResponse { Result = init.Item1 };

            // Returns the first parameter whose Id matches exactly (case-sensitive), as text. A
            // missing id or a null value gives null, so the fields below stay null rather than
            // throwing.
            string Value(string id) => init.Item2.FirstOrDefault(param => param.Id == id)?.Value?.ToString();
            // The three reader flags are set to true whatever the terminal reported.
            var deviceConfig = new DeviceConfig(HalConfig.Ini) { IsMsrReaderPresent = true, IsIccReaderPresent = true, IsPinPadPresent = true };
            // The make comes from the INI [Device] make key, falling back to the literal default
            // given here.
            deviceConfig.DeviceMake = HalConfig.Ini.GetString("Device", "make", "Ixdara");
            deviceConfig.DeviceModel = Value("MODEL");
            deviceConfig.DeviceSerialNumber = Value("UNITID");
            deviceConfig.DeviceKernelVersion = Value("XPIKERNEL");
            // Both firmware fields take the same XPIAPP value.
            deviceConfig.DeviceFirmwareVersion = Value("XPIAPP");
            deviceConfig.DeviceFirmwareFullVersion = Value("XPIAPP");
            deviceConfig.DeviceOsVersion = Value("OS");
            // The device counts as encrypted exactly when EncryptionType reads "00". A missing
            // value gives false and therefore NoEncryption.
            deviceConfig.IsDeviceEncrypted = Value("EncryptionType") == "00";
            deviceConfig.DeviceEncryptionType = deviceConfig.IsDeviceEncrypted ? EncryptionType.VSP : EncryptionType.NoEncryption;
            deviceConfig.PreferForms = Config.PreferForms;
            // The terminal is set up for this gateway when its processor variable is set.
            deviceConfig.IsDeviceConfigured = !string.IsNullOrEmpty(Value("Processor"));
            return new InitDeviceResponse { Result = ResultType.Completed, DeviceConfig = deviceConfig };
        }

        /// <summary>
        /// Reboot always restarts the whole terminal, whatever the model or the PreferForms
        /// setting.
        /// </summary>
        public ResultType Reboot() => RestartTerminal();

        /// <summary>
        /// A VX terminal driven by XPI screens restarts as a whole; any other restarts its
        /// payment application.
        /// </summary>
        public ResultType Restart() => !Config.PreferForms && IsVx ? RestartTerminal() : RestartApp();

        /// <summary>
        /// Forwards only the command bytes and the wait flag, and repacks the returned tuple's
        /// result and response bytes.
        /// </summary>
        public PassthroughResponse Passthrough(byte[] commandData, bool waitForResponse, bool isResponseOptional, int optionalResponseDelay)
        {
            var response = PassthroughCommand(commandData, waitForResponse);
            return new PassthroughResponse { Result = response.Item1, Response = response.Item2 };
        }

        public ResultType UploadFile(string fileName, byte[] fileContent = null, object parameters = null, Action<int, int> progressCallback = null)
        {
            // Sends the file with overwrite on and 480-byte packets. For example, a 1000-byte file
            // goes as 480, 480 and 40 bytes.
            return StoreFile(fileName, fileContent, true, 480, progressCallback);
        }

        public ResultType SoundTone(DeviceFramework.CommonTypes.ToneType tone, int interval = 0, int repetitions = 1)
        {
            // Approval maps to Success, and any other framework tone maps to Error.
            return SoundTone(tone == DeviceFramework.CommonTypes.ToneType.Approval ? ToneType.Success : ToneType.Error, interval, repetitions);
        }

        public ResultType CancelBegin(Locale locale)
        {
            // Ends a form event wait before the cancel command, so a pending DisplayFormAsync
            // returns Cancelled with the locale's TransactionCancelled text. A null locale uses
            // Locale.Default().
            CancelFormEventWait((locale ?? Locale.Default()).TransactionCancelled);
            return CancelBegin();
        }

        public void CancelEnd(ResultType cancelBeginResult, Locale locale) => CancelEnd();

        public TagsResponse GetTags(IEnumerable<int> tagsToGet, Locale locale)
        {
            var tags = GetEmvTagsInfo(tagsToGet);
            // A null tag list becomes an empty list, so callers can enumerate Tags without a null
            // check.
            return new TagsResponse { Result = tags.Item1, Tags = tags.Item2 ?? new List<Parameter>() };
        }

        public ResultType PrintReceipt(string receiptXml, bool printDouble, Locale locale)
        {
            // Always returns Rejected without sending anything to the terminal.
            return new ResultType { Code = CommandStatusType.Rejected, Message = "The Ixdara terminal has no printer." };
        }

        #endregion

        #region Forms

        public DfFormEventData DisplayForm(string formName, FormResponseType responseType, params DfFormProperty[] properties)
        {
            // Asks the form to stop after one event whenever a response type other than None is
            // given. The framework properties are converted by ToIxdara.
            var result = DisplayForm(formName, responseType != FormResponseType.None, responseType, ToIxdara(properties));
            return new DfFormEventData { Result = result.Result, ControlType = result.ControlType, ControlId = result.ControlId, ControlData = result.ControlData, FormName = result.FormName };
        }

        public EntryResponse FormUpdatePropertiesCaptureSignature(string formName, params DfFormProperty[] properties)
        {
            // Captures the signature in Ascii3Ba format inside the INI signature box and applies
            // the form's properties in the same call.
            var result = FormUpdatePropertiesCaptureSignature(formName, 0, 0, true, true, SignatureFormat.Ascii3Ba, SignatureBox(), true, 0, ToIxdara(properties));
            return new EntryResponse { Result = result.Item1, Data = result.Item2 };
        }

        public EntryResponse UpdateFormProperties(params DfFormProperty[] properties)
        {
            var param = new List<Parameter>();
            // The properties become five parameters each, all sent in one UPDATE_PROPERTIES batch.
            AddProperties(ToIxdara(properties), param);
            return RunBatch("UpdateFormProperties", param);
        }

        /// <summary>
        /// XCLB clears the list box of the first item's control; XALI adds each item.
        /// </summary>
        public EntryResponse AddFormListItems(bool isClearList, params DfFormListItem[] listItems)
        {
            var param = new List<Parameter>();
            // Writes one list command as the same five parameters AddProperties uses. PropertyName
            // carries the item index and PropertyType carries "1" here.
            void Add(string command, string controlId, string index, string keep, string text)
            {
                param.Add(new Parameter("PropertyCommand", command));
                param.Add(new Parameter("PropertyControlId", controlId));
                param.Add(new Parameter("PropertyName", index));
                param.Add(new Parameter("PropertyType", keep));
                param.Add(new Parameter("PropertyValue", text));
            }
            // The clear targets the first item's control. With no items nothing is cleared even
            // when isClearList is set, and the batch is sent empty.
            if (isClearList && listItems.Length > 0)
                Add("XCLB", listItems[0].ControlId, "", "", "");
            foreach (var item in listItems)
                Add("XALI", item.ControlId, item.Index, "1", item.Text);
            return RunBatch("AddFormListItems", param);
        }

        private EntryResponse RunBatch(string caller, List<Parameter> param)
        {
            // Blocks on the async command; a failure inside it surfaces as an AggregateException
            // from .Result. OnXbatchResponse stores the BatchCommandResponse that
            // PrepareBatchResponse reads.
            var cmd = Task.Run(async () => await ProcessCommand(caller, "UPDATE_PROPERTIES", OnXbatchResponse, false, 0, null, param.ToArray())).Result;
            var batch = PrepareBatchResponse(cmd);
            return new EntryResponse { Result = batch.Item1, Data = batch.Item2 };
        }

        private static FormProperty[] ToIxdara(DfFormProperty[] properties)
        {
            // A null array gives an empty result. ControlAction and Name are parsed as enum names,
            // ignoring case, and numeric strings are accepted as enum values. Anything that does
            // not parse falls back to SetPropValue or CAPTION; for example, Name "caption" gives
            // CAPTION and "xyz" also gives CAPTION.
            return (properties ?? new DfFormProperty[0]).Select(property => new FormProperty(property.ControlId, property.Value,
                Enum.TryParse(property.ControlAction, true, out FormControlAction action) ? action : FormControlAction.SetPropValue,
                Enum.TryParse(property.Name, true, out FormPropertyName name) ? name : FormPropertyName.CAPTION)).ToArray();
        }

        /// <summary>
        /// The signature box from the INI ([Device] SignatureBox=startX,startY,endX,endY).
        /// </summary>
        private Box SignatureBox()
        {
            // The value is read as comma-separated integers and only the first four are used. A
            // non-number throws FormatException, and fewer than four values throw
            // IndexOutOfRangeException on the next line.
            var box = HalConfig.Ini.GetString("Device", "SignatureBox", "10,150,470,270").Split(',').Select(int.Parse).ToArray();
            return new Box { StartX = box[0], StartY = box[1], EndX = box[2], EndY = box[3] };
        }

        #endregion

        #region Transaction steps

        /// <summary>
        /// With EMV on (and no fallback to the stripe asked) the card is read by the EMV start
        /// (C30); a card swiped there, or a stripe read asked for, is read by S20.
        /// </summary>
        public CardEntryResult ReadCard(TransactionData txnData, FallbackType fallback, string posCardEntryMessage)
        {
            // The INI [Device] CardReadTimeout key, default 60, is used both for the EMV start and
            // for the swipe read.
            var timeout = HalConfig.Ini.GetInt("Device", "CardReadTimeout", 60);
            // The chip path is tried when EMV is enabled, unless the caller has asked for a stripe
            // fallback.
            if (txnData.IsEmvEnabled && fallback != FallbackType.FallbackMSR)
            {
                // A null cashback is sent as 0. Only the exact, lower-case TransactionType
                // "refund" selects Refund; every other value starts a Sale.
                var emv = EnableEmvEntry(timeout, txnData.TotalAmount, txnData.CashbackAmount ?? 0m, "1",
                    txnData.TransactionType == "refund" ? TransType.Refund : TransType.Sale);
                // A failed or cancelled EMV start, or one that returned tags, is finished as chip
                // entry. A completed start with no tags, or a null list, since ?.Count > 0 is then
                // false, falls through to the swipe read.
                if (emv.Result.IsNotCompleted || emv.ResponseList?.Count > 0)
                    return ChipEntry(emv);
            }

            var swipe = ObtainCardTrackDataXpi(timeout, txnData.TotalAmount);
            // A cancel becomes CancelledByCustomer, and any other failure becomes Error.
            if (swipe.Result.IsNotCompleted)
                return new CardEntryResult { Result = swipe.Result, CardReadResult = swipe.Result.Code == CommandStatusType.Cancelled ? CardReadResultType.CancelledByCustomer : CardReadResultType.Error };
            // A null track 2 is parsed as an empty string, which yields an invalid track rather
            // than an exception.
            var track2 = new Msr.Track2(swipe.Track2 ?? "");
            // Bad track data still returns Completed, with BadTrackData as the read result. A
            // SwipedIndicator of "1" is reported as contactless MSD, and any other value as a
            // stripe read.
            return new CardEntryResult
            {
                Result = ResultType.Completed,
                CardReadResult = track2.IsValid ? CardReadResultType.Success : CardReadResultType.BadTrackData,
                CardReadTime = DateTime.Now,
                PosEntryMode = swipe.SwipedIndicator == "1" ? CardEntryMode.ContactlessMsd : CardEntryMode.Msr,
                PAN = track2.PAN,
                ExpirationDate = track2.ExpirationDate,
                ServiceCode = track2.ServiceCode,
                Track1 = swipe.Track1,
                Track2 = swipe.Track2,
                Track3 = swipe.Track3,
                ResponseList = new List<Parameter>()
            };
        }

        /// <summary>
        /// The chip card's PAN, expiry and service code, from its tags (5A, 5F24, 5F30) or its
        /// track 2 equivalent (57).
        /// </summary>
        private static CardEntryResult ChipEntry(CardEntryResult entry)
        {
            entry.CardReadTime = DateTime.Now;
            entry.PosEntryMode = CardEntryMode.ContactEmv;
            // Tag 57 is turned into track 2 text: the trailing F padding is trimmed and the D
            // separator becomes '='. For example, the hex string 1234D2512F becomes 1234=2512.
            var track2 = entry.ResponseList.GetTagValue<byte[]>("57")?.ToHex().TrimEnd('F').Replace('D', '=');
            if (track2 != null)
            {
                // The start and end sentinels ; and ? are added for the parser only; entry.Track2
                // keeps the string without them.
                var t2 = new Msr.Track2(";" + track2 + "?");
                entry.Track2 = track2;
                entry.PAN = t2.PAN;
                entry.ExpirationDate = t2.ExpirationDate;
                entry.ServiceCode = t2.ServiceCode;
            }
            // Tag 5A, with its F padding trimmed, overrides the PAN taken from 57. The PAN from 57
            // is kept when 5A is absent.
            entry.PAN = entry.ResponseList.GetTagValue<byte[]>("5A")?.ToHex().TrimEnd('F') ?? entry.PAN;
            return entry;
        }

        public KeyedData ReadKeyedCard(TransactionData txnData)
        {
            // Forms mode prompts with the locale's three keyed-entry texts. XPI mode asks for the
            // CVV when the transaction requests it.
            return Config.PreferForms
                ? GetKeyedCardDataForms(txnData.SelectedLocale.KeyedFormsPromptForPan, txnData.SelectedLocale.KeyedFormsPromptForExpDate, txnData.SelectedLocale.KeyedFormsPromptForCvv, 13, 19)
                : GetKeyedCardDataXpi(true, txnData.IsCvvPrompt);
        }

        public CardTypeResponse GetCardType(TransactionData txnData, CardData cardData)
        {
            // Reports which card types are enabled, in the configured selection order, and returns
            // the customer's choice as CardType.
            var result = GetMsrCardType(txnData.IsCreditEnabled, txnData.IsDebitEnabled, txnData.IsGiftCardEnabled, txnData.IsLoyaltyCardEnabled,
                HalConfig.TransConfig.CardTypeSelectOrder, txnData.SelectedLocale);
            return new CardTypeResponse { Result = result.Item1, CardType = result.Item2 };
        }

        public EncryptedData GetEncryptedData(TransactionData txnData, CardData cardData) => GetEncryptedData();

        public AmountResponse GetTip(TransactionData txnData, CardData cardData = null)
        {
            // The tip prompt works on the sale amount and the configured tip percentages; Amount
            // converts a thrown ErrorException into a result.
            return Amount(() => GetTip(txnData.SelectedLocale.TipAskPrompt, txnData.SaleAmount, HalConfig.TransConfig.TipPercentages, txnData.SelectedLocale));
        }

        public AmountResponse GetCashback(TransactionData txnData)
        {
            return Amount(() => GetCashback(HalConfig.TransConfig.CashbackPresetAmounts, txnData.SelectedLocale));
        }

        /// <summary>
        /// Turns the exception style of the prompts into a result: an ErrorException becomes a
        /// failed AmountResponse with its code and description. Any other exception propagates.
        /// </summary>
        private static AmountResponse Amount(Func<decimal> prompt)
        {
            try
            {
                return new AmountResponse { Result = ResultType.Completed, Amount = prompt() };
            }
            catch (ErrorException ex)
            {
                return new AmountResponse { Result = new ResultType { Code = ex.ResultCode, Message = ex.Description } };
            }
        }

        public EntryResponse GetZip(TransactionData txnData) => Entry(txnData.SelectedLocale.EnterZipPrompt);

        public EntryResponse GetAddress(TransactionData txnData) => Entry(txnData.SelectedLocale.EnterAddressPrompt);

        /// <summary>
        /// A free entry on the amount-entry screen.
        /// </summary>
        private EntryResponse Entry(string prompt)
        {
            // Free entries reuse the XPI amount-entry prompt, so the entered value comes back in
            // the numeric Item2.
            var entry = PromptAmountEntryXpi(prompt);
            // The data is filled only on completion and is formatted with the invariant culture so
            // it does not depend on the machine's locale.
            return new EntryResponse { Result = entry.Item1, Data = entry.Item1.IsCompleted ? entry.Item2.ToString(CultureInfo.InvariantCulture) : null };
        }

        /// <summary>
        /// With forms, a signature cancelled by the customer is asked for again after the
        /// "signature required" message, as the Ixdara HAL did.
        /// </summary>
        public EntryResponse GetSignature(TransactionData txnData)
        {
            var locale = txnData.SelectedLocale;
            // Without forms no prompt is shown, and InvalidRequest is returned at once.
            if (!Config.PreferForms)
                return new EntryResponse { Result = new ResultType { Code = CommandStatusType.InvalidRequest, Message = "The signature capture can be done only using forms, but the forms is disabled" } };
            Tuple<ResultType, byte[]> response;
            // There is no retry limit: a customer who keeps cancelling is shown the
            // SignatureRequired message and asked again. Any result other than Cancelled ends the
            // loop.
            while (true)
            {
                response = GetSignature(SignatureBox(), 0, 0, true, true, SignatureFormat.Ascii3Ba, locale.FormSignature);
                if (response.Item1.Code != CommandStatusType.Cancelled)
                    break;
                DisplayMessages(locale.SignatureRequired, locale, HalConfig.TransConfig.DelayAfterShowingTxnStatus, IsVx);
            }
            // The signature bytes are decoded as ASCII. A null payload, such as after a failure,
            // gives null Data.
            return new EntryResponse { Result = response.Item1, Data = response.Item2 != null ? System.Text.Encoding.ASCII.GetString(response.Item2) : null };
        }

        public EncryptedPinData EnterPin(TransactionData txnData, CardData cardData, int attemptNumber, bool pinBypassAllowed, string pinPrompt,
            string processingMessage, List<Parameter> hostTags = null)
        {
            // Only the prompts, the card's PAN and the bypass flag reach the PIN command.
            return AcceptAndEncryptPin(pinPrompt, processingMessage, cardData.Pan, pinBypassAllowed);
        }

        /// <summary>
        /// The first GEN AC (C32).
        /// </summary>
        public TransactionInitiationResponse TransactionInitiation(TransactionData txnData, CardData cardData, IEnumerable<int> emvTags = null)
        {
            // Sent with RequestTC as the merchant decision; a null cashback is sent as 0.
            var response = EmvTransactionRequest(txnData.TotalAmount, txnData.CashbackAmount ?? 0m, MerchantDecisionType.RequestTC, emvTags: emvTags);
            // Merges the first GEN AC tags into the card's tag list so later steps see them. A
            // returned tag replaces one with the same id, compared case-insensitively.
            if (response.Result.IsCompleted)
                cardData.CardEntryData.ResponseList = cardData.CardEntryData.ResponseList.MergeParameters(response.Tags);
            return new TransactionInitiationResponse
            {
                Result = response.Result, ResponseCode = response.ResponseCode, SignatureFlag = response.SignatureFlag, LanguageCode = response.LanguageCode,
                PinResult = response.PinResult, TVR = response.TVR, TSI = response.TSI, CID = response.CID, Tags = response.Tags
            };
        }

        /// <summary>
        /// The second GEN AC (C34) with the host's decision and tags.
        /// </summary>
        public TransactionCompletionResponse TransactionCompletion(TransactionData txnData, CardData cardData, TransactionResult transactionResult,
            decimal approvedAmount, List<Parameter> tagsFromHost)
        {
            // Approved maps to HostAuthorized, and UnableToConnect or Error maps to the enum value
            // 2. Every other result maps to HostDeclined.
            var decision = transactionResult.IsApproved() ? HostDecision.HostAuthorized
                : transactionResult == TransactionResult.UnableToConnect || transactionResult == TransactionResult.Error ? (HostDecision)2 : HostDecision.HostDeclined;
            // Without the host's response code (8A) the card gets the one of the host's decision.
            var hostTags = new List<Parameter>(tagsFromHost ?? new List<Parameter>());
            // Tag 8A is added only when the host sent none, so a host code is never replaced.
            if (hostTags.GetTagValue<byte[]>("8A") == null)
                hostTags.Add(new Parameter("8A", System.Text.Encoding.ASCII.GetBytes(decision == HostDecision.HostAuthorized ? "00" : "05")));
            // The host tags, with any added 8A, go to the card as one TLV string.
            var response = SecondGenAcRequest(decision, false, Tlv.ToTlvString(hostTags));
            return new TransactionCompletionResponse
            {
                Result = response.Result, ResponseCode = response.ResponseCode, TVR = response.TVR, TSI = response.TSI, CID = response.CID,
                ARC = response.ARC, AC = response.AC, ATC = response.ATC, IAD = response.IAD, Scripts = response.Scripts ?? new List<Parameter>()
            };
        }

        /// <summary>
        /// Shows the result, then the welcome screen: XPI lines, or the welcome form with forms.
        /// </summary>
        public ResultType ProcessTransactionResult(TransactionData txnData, CardData cardData, TransactionResult txnResult, string deviceMessage,
            bool emvFlowBypassedToCapturePin, DeviceTransactionReply serverResponse = null, List<Parameter> hostTags = null)
        {
            // A null txnData falls back to the default locale, so the result can be shown even
            // without transaction data.
            var locale = txnData?.SelectedLocale ?? Locale.Default();
            // A null message is shown as an empty string, followed by the configured status delay.
            var result = DisplayMessages(deviceMessage ?? "", locale, HalConfig.TransConfig.DelayAfterShowingTxnStatus, IsVx);
            // A display failure keeps its code and prefixes its message, and the welcome screen is
            // then skipped.
            if (result.IsNotCompleted)
                return new ResultType { Code = result.Code, Message = "Failed to display transaction status. " + result.Message };
            if (!Config.PreferForms)
                return DisplayMessages(locale.Welcome, locale, -1, true);
            // Only the first two welcome lines are used, as the captions of controls "1" and "2".
            // For example, "Hello\nInsert card\nThanks" sets "Hello" and "Insert card" and drops
            // the third line. With response type None the form is not waited on.
            var lines = locale.Welcome.Split('\n');
            return DisplayForm(locale.FormWelcome, true, FormResponseType.None, lines.Take(2).Select((line, i) =>
                new FormProperty((i + 1).ToString(CultureInfo.InvariantCulture), line, FormControlAction.SetPropValue, FormPropertyName.CAPTION)).ToArray()).Result;
        }

        public ResultType RemoveCard(TransactionData txnData, CardData cardData)
        {
            // Only a contact EMV card is asked to be removed. A null cardData, or any other entry
            // mode, returns Completed at once.
            if (cardData?.PosEntryMode != CardEntryMode.ContactEmv)
                return ResultType.Completed;
            return CardRemovalRequest(false, txnData.SelectedLocale.RemoveCard).Item1;
        }

        public ResultType OnTransactionEvent(TransactionStep step, TransactionData txnData = null, CardData cardData = null)
        {
            // Blocks until the async handler finishes; an exception it does not catch reaches the
            // caller wrapped in an AggregateException.
            return Task.Run(async () => await OnTransactionEventAsync(step, txnData, cardData)).Result;
        }

        /// <summary>
        /// ConfirmTotal asks the customer to confirm the total, itemized when a tip, cashback or
        /// surcharge is in it, as the Ixdara HAL did; the other steps show nothing of their own.
        /// </summary>
        public async Task<ResultType> OnTransactionEventAsync(TransactionStep step, TransactionData txnData = null, CardData cardData = null)
        {
            // Nothing is shown unless the step is ConfirmTotal, transaction data is present and
            // IsConfirmTotal is set.
            if (step != TransactionStep.ConfirmTotal || txnData == null || !txnData.IsConfirmTotal)
                return ResultType.Completed;
            var locale = txnData.SelectedLocale;
            try
            {
                // The synchronous ConfirmAmount runs on the thread pool. Because await rethrows
                // the original exception, an ErrorException it throws is caught below as itself.
                await Task.Run(() => ConfirmAmount(txnData.TotalAmount, null, txnData.GetAmountName(locale), locale.ConfirmTotalPrompt, locale,
                    ItemizedTotal(txnData).ToArray())).ConfigureAwait(false);
                return ResultType.Completed;
            }
            catch (ErrorException ex)
            {
                return new ResultType { Code = ex.ResultCode, Message = ex.Description };
            }
        }

        /// <summary>
        /// Returns an empty list when there is no tip, surcharge or cashback. Otherwise the list
        /// holds the sale first, then cashback, tip and surcharge, each only when non-zero. For
        /// example, a sale of 10 with a tip of 2 gives ("Sale", 10) and ("Tip", 2).
        /// </summary>
        private static List<KeyValuePair<string, decimal>> ItemizedTotal(TransactionData txnData)
        {
            var amounts = new List<KeyValuePair<string, decimal>>();
            // The tip sums the customer's tip and the requested tip, and the surcharge sums the
            // requested and the server surcharges; a null counts as 0.
            var tip = (txnData.CustomerTipAmount ?? 0.00M) + (txnData.RequestTipAmount ?? 0.00M);
            var surcharge = (txnData.RequestSurchargeAmount ?? 0.00M) + (txnData.ServerSurchargeAmount ?? 0.00M);
            var cashback = txnData.CashbackAmount ?? 0.00M;
            if (tip == 0.00M && surcharge == 0.00M && cashback == 0.00M)
                return amounts;
            // The label is the transaction type in title case, for example "refund" gives
            // "Refund", or "Sale" when the type is null.
            amounts.Add(new KeyValuePair<string, decimal>(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(txnData.TransactionType ?? "Sale"), txnData.SaleAmount));
            if (cashback != 0.00M)
                amounts.Add(new KeyValuePair<string, decimal>("Cashback", cashback));
            if (tip != 0.00M)
                amounts.Add(new KeyValuePair<string, decimal>("Tip", tip));
            if (surcharge != 0.00M)
                amounts.Add(new KeyValuePair<string, decimal>("Surcharge", surcharge));
            return amounts;
        }

        public ResultType OnTransactionResult(TransactionStep step, ResultType result, string message, TransactionData txnData = null, CardData cardData = null)
        {
            // Acknowledges the result without showing anything on the terminal.
            return ResultType.Completed;
        }

        public ResultType OnUpdatedTotal(TransactionStep step, TransactionData txnData, CardData cardData = null)
        {
            // Acknowledges the updated total without showing anything on the terminal.
            return ResultType.Completed;
        }

        #endregion
    }
}
