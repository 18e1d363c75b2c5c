/*
 * Runs signature capture on a device and uploads the result to a host through TaldeTo.Images.
 * setupParms must be called first, because every helper property reads through shared and fails
 * while it is null. UtilityGetSignature sends a request, stores the response bytes in
 * sph.msgBufferPublic and sets mglobals.bufferCountPublic. UtilityCollectSignature3BA checks that
 * count and pulls the payload out of a response stream into signatureUploadData.
 * UtilitySendSignature then posts that string. UtilitySetSignatureFrame separately sends the frame
 * coordinates.
 */
using System;
using System.Linq;
using TaldeTo;
using System.Drawing;
using System.Net;

namespace GalreRo
{
    public class signatureHandler
    {
        /// <summary>
        /// Written by UtilityCollectSignature3BA, which clears it on every call, and read by
        /// UtilitySendSignature. Sending does not clear it, so a repeated send posts the same data
        /// again.
        /// </summary>
        string signatureUploadData;
        /// <summary>
        /// Assigned only in setupParms; the four properties below dereference it on each access.
        /// </summary>
        private FenviLin.SharedUnits shared;
        /// <summary>
        /// Passed as the filetype of each upload request.
        /// </summary>
        private string ixdaraFileType = "2";

        /// <summary>
        /// Leaves shared null, so setupParms must run before any Utility method.
        /// </summary>
        public signatureHandler()
        {
            ixdaraFileType = "2"; // For File Manager
        }

        private serialPortHandler sph
        {
            get { return shared.sph; }
        }
        private msgBase mbase
        {
            get { return shared.mbase; }
        }
        private msgGlobals mglobals
        {
            get { return shared.mglobals; }
        }
        private commonCode cC
        {
            get { return shared.cC; }
        }
        public void setupParms(FenviLin.SharedUnits s)
        {
            shared = s;
        }

        #region UtilityMethods
        /// <summary>
        /// Returns the first send's error at once. Otherwise it returns the status of the data
        /// read, replaced by USER_CANCEL when the stream starts with either prefix below. The
        /// response bytes are stored whenever sigData is non-null, even if that status is an error.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType UtilityGetSignature()
        {
            obbebex915DLLBase.obbebex915ErrorType obbebex915Error = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;

            cC.Log("Executing <RequestGetSignature>");
            mbase.PrepBufferData();
            obbebex915Error = sph.SendAndWait("S030350081000050", string.Empty);
            if (obbebex915Error == obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
            {
                // if GET_SIGNATURE was properly sent, we wait and parse the response data from the device
                byte[] sigData;
                obbebex915Error = mbase.SendAndWaitForData("S00", string.Empty, out sigData);
                mbase.PrepBufferData();
                string sigDataStream = sph.BAtoStr(sigData);
                cC.Log("Data from GET_SIGNATURE: " + sigDataStream);
                // UPLOAD_CANCELLED = "S0100000"
                if (
                    (sigDataStream.Length >= 8 && sigDataStream.Substring(0, 8) == "S0100000") || // app closed
                    (sigDataStream.Length >= 4 && sigDataStream.Substring(0, 4) == "XEVT") // user cancelled signature
                    )
                    obbebex915Error = obbebex915DLLBase.obbebex915ErrorType.USER_CANCEL;

                // save our sigptdata
                if (sigData != null)
                {
                    // Resizing before copying makes the public buffer hold exactly the response
                    // bytes. bufferCountPublic records that length, and UtilityCollectSignature3BA
                    // refuses to run when it is zero.
                    Array.Resize(ref sph.msgBufferPublic, sigData.Length);
                    Array.Copy(sigData, sph.msgBufferPublic, sigData.Length);
                    mglobals.bufferCountPublic = sigData.Length;
                }
            }
            else
                return obbebex915Error;
            return obbebex915Error;
        }
        #endregion

        #region P2PE_Utilities
        /// <summary>
        /// Builds "S04", four coordinates zero-padded by D3 to at least three digits, then a clear
        /// flag. For example, (10,20,300,150) with clearFrame true gives "S040100203001501".
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType UtilitySetSignatureFrame(obbebex915DLLBase.obbebex915SignatureEntryField sigFrame, bool clearFrame)
        {
            cC.Log("Executing <SetSignatureFrame>");

            string sendString = "S04";
            sendString += sigFrame.xUpperLeft.ToString("D3");
            sendString += sigFrame.yUpperLeft.ToString("D3");
            sendString += sigFrame.xLowerRight.ToString("D3");
            sendString += sigFrame.yLowerRight.ToString("D3");
            if (clearFrame)
                sendString += "1";
            else
                sendString += "0";
            mbase.PrepBufferData();
            return sph.SendAndWait(sendString, string.Empty);
        }
        #endregion

        #region Kernel Code
        /// <summary>
        /// Only bufferCountPublic is checked; the stream itself comes from the caller. A stream not
        /// starting with "S02" still returns SUCCESS, leaving signatureUploadData empty.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType UtilityCollectSignature3BA(string signatureDataStream)
        {
            cC.Log("Executing <UtilityParseSignature3BA>");

            // Clearing here as well makes a later UtilitySendSignature report NO_SIGNATURE_DATA.
            if (mglobals.bufferCountPublic == 0)
            {
                signatureUploadData = string.Empty;
                return obbebex915DLLBase.obbebex915ErrorType.NO_SIGNATURE_DATA;
            }

            signatureUploadData = string.Empty;

            cC.Log("Stream: " + signatureDataStream);

            // need to break the stream into parts delineated by S0205000
            if (signatureDataStream.Substring(0, 3) == "S02")
            {
                string[] splitInfo = { "S02" };
                string[] msgBufferParts = signatureDataStream.Split(splitInfo, StringSplitOptions.None);

                // Each part holds one character, a four-digit length, then the payload. For
                // example, "S02x0005ABCDES02y0003XYZ" splits into "", "x0005ABCDE" and "y0003XYZ".
                // These become "ABCDE" and "XYZ".
                for (int i = 1; i < msgBufferParts.Length; ++i) // first item is garbage since it is the space where S0205000 used to be
                    msgBufferParts[i] = msgBufferParts[i].Substring(5, int.Parse(msgBufferParts[i].Substring(1, 4)));

                // Concatenation in order gives "ABCDEXYZ" for the example above.
                for (int i = 1; i < msgBufferParts.Length; ++i)
                    signatureUploadData += msgBufferParts[i];
                // This is the number of parts, including the empty first one, not the data length.
                cC.Log("Sig length: " + msgBufferParts.Length);
                cC.Log("Sig stream: " + signatureDataStream);
                cC.Log("Sig upload: " + signatureUploadData);
            }
            return obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
        }

        /// <summary>
        /// Requires an initialized mbase and collected data. A blank hostUrl leaves the Images
        /// defaults for both URLs. The proxy settings are passed through unchanged.
        /// </summary>
        internal obbebex915DLLBase.obbebex915ErrorType UtilitySendSignature(string hostUrl,string username, string password, Int32 siteid, Int32 gateid, bool   usePreconfigProxy = false, IWebProxy proxy = null)
        {
            if (!mbase.isInitialized)
                return obbebex915DLLBase.obbebex915ErrorType.INITIALIZATION_ERROR;

            if (signatureUploadData == string.Empty)
                return obbebex915DLLBase.obbebex915ErrorType.NO_SIGNATURE_DATA;
            string dataToSend = signatureUploadData;
            cC.Log("Posting signature data");
            obbebex915DLLBase.obbebex915ErrorType obbebex915Error;

            var imageHandler = new TaldeTo.Images();
            var c = new TaldeTo.Images.UploadSignatureRequest();

            c.username = username;
            c.password = password;
            c.siteid = siteid;
            c.gateid = gateid;
            c.filetype = ixdaraFileType;

            imageHandler.debug = mbase.debug;
            c.imagedata = dataToSend;
            if (!string.IsNullOrWhiteSpace(hostUrl))
            {
                imageHandler.transURL = hostUrl;
                imageHandler.statsURL = hostUrl;
            }
            imageHandler.Proxy = proxy;
            imageHandler.UsePreconfigProxy = usePreconfigProxy;

            var cResp = imageHandler.UploadSignature(c, 60); // uploading the signature

            string imageResp = cResp.response;

            // ToUpper makes the match case-insensitive. Any other response, including a
            // differently worded success, maps to NO_SIGNATURE_DATA.
            if (imageResp.ToUpper() == "SUCCESS")  //  Accepted
            {
                cC.Log("Signature response = Accepted");
                obbebex915Error = obbebex915DLLBase.obbebex915ErrorType.SUCCESS;
            }
            else
            {
                cC.Log("Signature response = Error");
                obbebex915Error = obbebex915DLLBase.obbebex915ErrorType.NO_SIGNATURE_DATA;
            }

            cC.Log("ImageResp: " + imageResp);
            // Logs only the length of the sent data, using 0 when it is null.
            cC.Log("Sent: " + (cResp.senddata == null ? 0 : cResp.senddata.Length) + " chars");
            cC.Log("Recv: " + cResp.recvdata);
            return obbebex915Error;
        }
        #endregion

        #region Stuffs

        /// <summary>
        /// width and height use Math.Abs, so reversed edges still give a positive size; for
        /// example, left 300 and right 100 give 200.
        /// </summary>
        private class Rect
        {
            public Int32 left { get; set; }
            public Int32 top { get; set; }
            public Int32 right { get; set; }
            public Int32 bottom { get; set; }

            public Int32 width()
            {
                return Math.Abs(this.left - this.right);
            }

            public Int32 height()
            {
                return Math.Abs(this.top - this.bottom);
            }
        }

        private class SigPtData
        {
            public Int32 numPoints { get; set; }
            public Point[] points { get; set; }
            public Rect bounds { get; set; }
        }

        /// <summary>
        /// Created with the handler; its properties start at their defaults of 0 and null.
        /// </summary>
        private SigPtData _sigPtData = new SigPtData();

        #endregion
    }
}
