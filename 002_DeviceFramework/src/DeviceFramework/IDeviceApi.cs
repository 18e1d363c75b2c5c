using System;
using System.Collections.Generic;
using DeviceFramework.CommonTypes;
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
        PassthroughResponse Passthrough(byte[] commandData, bool waitForResponse, bool isResponseOptional, int optionalResponseDelay);
        ResultType UploadFile(string fileName, byte[] fileContent = null, object parameters = null, Action<int, int> progressCallback = null);
        ResultType ClearScreen();
        ResultType CancelBegin(Locale locale);
        void CancelEnd(ResultType cancelBeginResult, Locale locale);
        TagsResponse GetTags(IEnumerable<int> tagsToGet, Locale locale);
        ResultType PrintReceipt(string receiptXml, bool printDouble, Locale locale);
        ResponseSession CreateFormSession(Action<DeviceFormReply> deviceFormReplyCallback);
        FormEventData DisplayForm(string formName, FormResponseType responseType, params FormProperty[] properties);
        EntryResponse FormUpdatePropertiesCaptureSignature(string formName, params FormProperty[] properties);
        EntryResponse UpdateFormProperties(params FormProperty[] properties);
        EntryResponse AddFormListItems(bool isClearList, params FormListItem[] listItems);
    }
}
