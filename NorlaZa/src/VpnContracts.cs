using System.Collections.Generic;

namespace NorlaZa
{
    /// <summary>
    /// Requests and replies of the POS VPN service (wsdevice.asmx), which runs ObteVex.Hardware for a
    /// remote PIN pad. Used by its clients in LanbeNix (LanbeNix.ElleLio, ObviRio.PosVpnApi).
    /// </summary>
    public class DeviceTransactionStatusRequest
    {
        public string guid { get; set; }
        public string vpn_username { get; set; }
        public string vpn_password { get; set; }
    }

    public class DeviceCancelTransactionRequest
    {
        public string guid { get; set; }
        public string vpn_username { get; set; }
        public string vpn_password { get; set; }
    }

    public class DeviceTransactionStatusReply : DeviceTransactionReply { }

    public class DeviceCancelTransactionReply : DeviceReply
    {
        public string responseurl { get; set; }
    }

    public class DeviceConnectTestReply : DeviceReply
    {
        public string responseurl { get; set; }
        public string devicemake { get; set; }
        public string devicemodel { get; set; }
    }

    /// <summary>
    /// The reply to an async sale: the guid to poll its status with or to cancel it.
    /// </summary>
    public class DeviceTransactionAsyncReply : DeviceReply
    {
        public string guid { get; set; }
    }

    public class ProcessFormStartReply : DeviceFormReplyBase { }

    public class ProcessFormUpdateReply : DeviceFormReplyBase { }

    public class ProcessFormLineItemReply : DeviceFormReplyBase { }

    public class ProcessFormEndReply : DeviceFormReplyBase { }

    public class GetFormRepliesReply : DeviceFormReplyBase
    {
        public List<string> replies { get; set; } = new List<string>();
    }

    public class transReqGUID
    {
        public string guid { get; set; }
    }

    public class formRequest
    {
        public DeviceConnectRequest connectReq { get; set; }
        public DeviceFormRequest formReq { get; set; }
    }

    public class formRequestGUID
    {
        public transReqGUID guidReq { get; set; }
        public DeviceFormRequest formReq { get; set; }
    }

    public class formLineItemRequest
    {
        public transReqGUID guidReq { get; set; }
        public DeviceFormLineItemRequest formLineItemReq { get; set; }
    }
}
