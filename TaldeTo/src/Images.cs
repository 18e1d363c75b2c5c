/*
 * Calls the gateway's image service under transURL through Gateway.Call, which posts each
 * request's properties as a form and copies matching XML child elements into a new reply. Callers
 * set transURL, the proxy choice and debug on these public fields before any call; statsURL is not
 * read here. GetSignatureImage then parses the same raw text again to decode the base64 image
 * element into a System.Drawing image, because Gateway.Fill skips members that are not string, int
 * or bool.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace TaldeTo
{
    /// <summary>
    /// The gateway's image calls: signature upload, receipt text and the stored signature image.
    /// Each posts its request to transURL/images.asmx/&lt;call&gt;.
    /// </summary>
    public class Images
    {
        public bool debug;
        public string transURL;
        public string statsURL;
        public bool UsePreconfigProxy;
        public IWebProxy Proxy;

        public UploadSignatureReply UploadSignature(UploadSignatureRequest request, int timeoutSeconds)
        {
            return Gateway.Call(transURL, "images.asmx/UploadSignature", request, new UploadSignatureReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
        }

        public GetReceiptReply GetReceipt(GetReceiptRequest request, int timeoutSeconds)
        {
            return Gateway.Call(transURL, "images.asmx/GetReceipt", request, new GetReceiptReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
        }

        /// <summary>
        /// The reply's image element holds the picture's bytes in base64; image stays null when
        /// the gateway sends none.
        /// </summary>
        public GetSignatureImageReply GetSignatureImage(GetSignatureImageRequest request, int timeoutSeconds)
        {
            var reply = Gateway.Call(transURL, "images.asmx/GetSignatureImage", request, new GetSignatureImageReply(), timeoutSeconds, UsePreconfigProxy, Proxy, debug);
            // Null means the call timed out. An empty recvdata means Gateway.Call caught a failure
            // before any answer was read, so there is no XML to parse and the Error reply goes
            // back unchanged.
            if (reply == null || reply.recvdata == "")
            {
                return reply;
            }
            XElement data = XElement.Parse(reply.recvdata).Element("image");
            if (data != null && data.Value != "")
            {
                // Gateway.Fill left image null because its type is Image, so it is set here. Text
                // that is not valid base64 makes Convert.FromBase64String throw.
                reply.image = Image.FromStream(new MemoryStream(Convert.FromBase64String(data.Value)));
            }
            return reply;
        }

        public class UploadSignatureRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int siteid { get; set; }
            public int gateid { get; set; }
            public string filetype { get; set; } = "";
            public string imagedata { get; set; } = "";
        }

        public class UploadSignatureReply : GatewayReplyBase
        {
        }

        public class GetReceiptRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int gateid { get; set; }
        }

        public class GetReceiptReply : GatewayReplyBase
        {
            public string receipttext = "";
        }

        public class GetSignatureImageRequest : GatewayRequestBase
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public int gateid { get; set; }
            public string filetype { get; set; } = "";
            public int width { get; set; }
            public int penwidth { get; set; }
        }

        public class GetSignatureImageReply : GatewayReplyBase
        {
            /// <summary>
            /// Filled only by GetSignatureImage. It stays null when the answer has no image element
            /// or an empty one.
            /// </summary>
            public Image image;
        }
    }
}
