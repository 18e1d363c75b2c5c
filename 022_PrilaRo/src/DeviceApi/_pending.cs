// TEMPORARY until the HalBase branch brings it
using System.Collections.Generic;
namespace DeviceFramework.CommonTypes { public class CardEntryResult { public ResultType Result { get; set; } public CardReadResultType CardReadResult { get; set; } public List<Parameter> ResponseList { get; set; } public string SelectedAid { get; set; } } }
