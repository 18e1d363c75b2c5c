using System;
using System.Collections.Generic;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// A card read as the device API returns it from ReadCard: the read outcome, the entry mode,
    /// the card's fields and, for a chip or tap, the EMV tags read.
    /// </summary>
    public class CardEntryResult
    {
        public ResultType Result { get; set; }
        public CardReadResultType CardReadResult { get; set; }
        public DateTime CardReadTime { get; set; }
        public CardEntryMode PosEntryMode { get; set; }
        public string PAN { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string ServiceCode { get; set; }
        public string SelectedAid { get; set; }
        public CvmMethodType? SelectedCvm { get; set; }
        public bool IsQuickChip { get; set; }
        public string Track1 { get; set; }
        public string Track2 { get; set; }
        public string Track3 { get; set; }
        public List<Parameter> ResponseList { get; set; }

        /// <summary>
        /// The value of an EMV tag in ResponseList, or null when the tag was not read.
        /// </summary>
        public byte[] GetTagValue(string tag)
        {
            return ResponseList?.Find(p => p.Id == tag)?.Value as byte[];
        }
    }
}
