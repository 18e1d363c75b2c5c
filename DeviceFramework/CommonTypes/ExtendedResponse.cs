using System.Collections.Generic;

namespace DeviceFramework.CommonTypes
{
    // A twin of CommonTypes/EncryptedPinData.cs (PinKsn, PinBlock), which is the one built.
#if PRILARO_ENCRYPTED_PIN_DATA
    public class EncryptedPinData
    {
        public ResultType Result { get; set; }
        public string Ksn { get; set; }
        public string EncryptedPin { get; set; }

        /// <summary>
        /// A bypass is only recognised when both fields are exactly empty strings; null values
        /// count as not bypassed. Result must be set or this throws.
        /// </summary>
        public bool IsPinBypassed { get { return Result.IsCompleted && Ksn == string.Empty && EncryptedPin == string.Empty; } }
    }
#endif

    public class EncryptedData
    {
        public ResultType Result { get; set; }
        public string ResponseCode { get; set; }
        public string KeyId { get; set; }
        public EncryptionType Encryption { get; set; }
        public EncryptionDataType ReturnedDataType { get; set; }
        public string Blob1 { get; set; }
        public bool IsBlobContainEncryptedData { get; set; }
    }

    public class KeyedData
    {
        public ResultType Result { get; set; }
        public string PAN { get; set; }
        public System.DateTime? ExpirationDate { get; set; }
        public string CVV { get; set; }
        public string Blob { get; set; }
        public string Address { get; set; }
        public string Zip { get; set; }
        public bool? IsCardPresent { get; set; }
    }

    public class EmvTransactionResponse
    {
        public ResultType Result { get; set; }
        public CardReadResultType ResponseCode { get; set; }
        public bool SignatureFlag { get; set; }
        public string LanguageCode { get; set; }
        public PinResultType PinResult { get; set; }
        public byte[] TVR { get; set; }
        public byte[] TSI { get; set; }
        public byte[] CID { get; set; }
        public List<Parameter> Tags { get; set; }
    }

    public class EmvOnlineTransactionResponse
    {
        public ResultType Result { get; set; }
        public string ResponseCode { get; set; }
        public byte[] TVR { get; set; }
        public byte[] TSI { get; set; }
        public byte[] CID { get; set; }
        public byte[] ARC { get; set; }
        public byte[] AC { get; set; }
        public byte[] ATC { get; set; }
        public byte[] IAD { get; set; }
        public List<Parameter> Scripts { get; set; }

        /// <summary>
        /// Order: the seven fixed tags 95, 9B, 9F27, 8A, 9F26, 9F36, 9F10, followed by the script
        /// parameters in their given order. Null byte arrays are passed through to Parameter as
        /// they are.
        /// </summary>
        public List<Parameter> ToParametersList()
        {
            var arTags = new List<Parameter>
                             {
                                 new Parameter("95", TVR),
                                 new Parameter("9B", TSI),
                                 new Parameter("9F27", CID),
                                 new Parameter("8A", ARC),
                                 new Parameter("9F26", AC),
                                 new Parameter("9F36", ATC),
                                 new Parameter("9F10", IAD)
                             };
            // Scripts must not be null; set an empty list when there are no issuer scripts.
            foreach(var tag in Scripts)
            {
                arTags.Add(tag);
            }

            return arTags;
        }
    }
}
