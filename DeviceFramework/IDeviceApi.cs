/*
 * This is the contract the HAL drives a device through. It covers lifecycle and maintenance calls,
 * form display and input, and the card-transaction steps from card read through the EMV
 * generate-AC pair to removal. It extends IDisposable, and DeviceBase supplies defaults for the
 * optional prompts and the async and result hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeviceFramework.CommonTypes;
using FenviLin;
using NorlaZa;

namespace DeviceFramework
{
    /// <summary>
    /// A device's API as the HAL drives it, created by IDeviceFactory.CreateDeviceApi. These are
    /// the members whose types the framework holds; the transaction-step members take the HAL's
    /// TransactionData and CardData and are declared beside them.
    /// </summary>
    public interface IDeviceApi : IDisposable
    {
        InitDeviceResponse InitDevice();
        ResultType Reboot();
        ResultType Restart();
        /// <summary>
        /// commandData goes to the device as given. waitForResponse, isResponseOptional and
        /// optionalResponseDelay decide whether and how long a reply is awaited.
        /// </summary>
        PassthroughResponse Passthrough(byte[] commandData, bool waitForResponse, bool isResponseOptional, int optionalResponseDelay);
        ResultType UploadFile(string fileName, byte[] fileContent = null, object parameters = null, Action<int, int> progressCallback = null);
        ResultType ClearScreen();
        ResultType CancelBegin(Locale locale);
        /// <summary>
        /// CancelEnd takes the result CancelBegin returned, so the two are called as a pair around
        /// the cancel.
        /// </summary>
        void CancelEnd(ResultType cancelBeginResult, Locale locale);
        TagsResponse GetTags(IEnumerable<int> tagsToGet, Locale locale);
        ResultType PrintReceipt(string receiptXml, bool printDouble, Locale locale);
        ResponseSession CreateFormSession(Action<DeviceFormReply> deviceFormReplyCallback);
        FormEventData DisplayForm(string formName, FormResponseType responseType, params FormProperty[] properties);
        EntryResponse FormUpdatePropertiesCaptureSignature(string formName, params FormProperty[] properties);
        EntryResponse UpdateFormProperties(params FormProperty[] properties);
        EntryResponse AddFormListItems(bool isClearList, params FormListItem[] listItems);
        /// <summary>
        /// Defaults to one play with a zero interval.
        /// </summary>
        ResultType SoundTone(ToneType tone, int interval = 0, int repetitions = 1);

        // The transaction steps, as HalBase drives them.
        CardEntryResult ReadCard(TransactionData txnData, FallbackType fallback, string posCardEntryMessage);
        KeyedData ReadKeyedCard(TransactionData txnData);
        CardTypeResponse GetCardType(TransactionData txnData, CardData cardData);
        EncryptedData GetEncryptedData(TransactionData txnData, CardData cardData);
        AmountResponse GetTip(TransactionData txnData, CardData cardData = null);
        AmountResponse GetCashback(TransactionData txnData);
        EntryResponse GetZip(TransactionData txnData);
        EntryResponse GetAddress(TransactionData txnData);
        EntryResponse GetSignature(TransactionData txnData);
        /// <summary>
        /// attemptNumber and pinBypassAllowed let the implementation vary the prompt across
        /// retries; hostTags is optional.
        /// </summary>
        EncryptedPinData EnterPin(TransactionData txnData, CardData cardData, int attemptNumber, bool pinBypassAllowed, string pinPrompt,
            string processingMessage, List<Parameter> hostTags = null);
        /// <summary>
        /// The first generate AC. emvTags optionally lists the tags to return.
        /// </summary>
        TransactionInitiationResponse TransactionInitiation(TransactionData txnData, CardData cardData, IEnumerable<int> emvTags = null);
        /// <summary>
        /// The second generate AC, given the host's decision, the approved amount and the host's
        /// tags.
        /// </summary>
        TransactionCompletionResponse TransactionCompletion(TransactionData txnData, CardData cardData, TransactionResult transactionResult,
            decimal approvedAmount, List<Parameter> tagsFromHost);
        ResultType ProcessTransactionResult(TransactionData txnData, CardData cardData, TransactionResult txnResult, string deviceMessage,
            bool emvFlowBypassedToCapturePin, DeviceTransactionReply serverResponse = null, List<Parameter> hostTags = null);
        ResultType RemoveCard(TransactionData txnData, CardData cardData);
        ResultType OnTransactionEvent(TransactionStep step, TransactionData txnData = null, CardData cardData = null);
        /// <summary>
        /// The async form of OnTransactionEvent; DeviceBase's default runs it on a pool thread.
        /// </summary>
        Task<ResultType> OnTransactionEventAsync(TransactionStep step, TransactionData txnData = null, CardData cardData = null);
        /// <summary>
        /// Lets a device replace or pass on a step's result; DeviceBase returns it unchanged.
        /// </summary>
        ResultType OnTransactionResult(TransactionStep step, ResultType result, string message, TransactionData txnData = null, CardData cardData = null);
        ResultType OnUpdatedTotal(TransactionStep step, TransactionData txnData, CardData cardData = null);
    }
}
