/*
 * Turns an XML receipt description into the device's inline print markup and prints it, optionally
 * followed by a confirmed duplicate. Print calls ReceiptToString, which walks the element tree
 * recursively and wraps each element's content between an opening and a closing marker chosen from
 * its name and attributes. During that walk, image elements with inline data are decoded,
 * converted and queued in a shared list. Print uploads every queued image before sending the
 * markup, because the markup refers to images only by name. Each step in Print returns early on
 * the first result that is not completed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace RalteRen
{
    internal class Receipt
    {
        /// <summary>
        /// Returns Completed without touching the device when the tree yields no markup. Otherwise
        /// it appends a cut marker unless one is already there (compared case-insensitively),
        /// uploads the images in queue order and prints. The duplicate reuses the same markup
        /// string, so the images are not uploaded again.
        /// </summary>
        public static ResultType Print(RalteRenApi deviceApi, XElement receiptElement, bool printDouble, Logger log, Locale locale)
        {
            var uploadImages = new List<KeyValuePair<string, byte[]>>();
            string receipt = ReceiptToString(receiptElement, uploadImages);
            if (string.IsNullOrEmpty(receipt))
                return ResultType.Completed;

            if (!receipt.EndsWith("<@Cut>", StringComparison.OrdinalIgnoreCase))
                receipt += "<@Cut>";

            foreach (KeyValuePair<string, byte[]> pair in uploadImages)
            {
                log.Write("Receipt.Print: Uploading the signature image to the device.", Logger.RecordType.Information);
                ResultType result = deviceApi.UploadFile(pair.Key, pair.Value, null, null);
                if (result.IsNotCompleted)
                    return result;
            }

            log.Write("Receipt.Print: Printing the receipt.", Logger.RecordType.Information);
            ResultType res = deviceApi.PrintMessage(receipt);

            // A failed print, or printDouble set to false, ends here, so the duplicate prompt
            // appears only after a successful first print.
            if (res.IsNotCompleted || !printDouble)
                return res;

            log.Write("Receipt.Print: Confirming if we need to print the receipt duplicate.", Logger.RecordType.Information);
#pragma warning disable RA0002
            var confirmResult = deviceApi.ConfirmUsingForms(locale.FormCancelYesNoAsk, locale.PromptPrintCopy, true, locale);
#pragma warning restore RA0002
            if (confirmResult.Result.IsNotCompleted)
                return confirmResult.Result;

            // Any status other than Accepted, including Declined, Timeout or CardRemoved, counts
            // as declining the copy and still returns Completed.
            if (confirmResult.ConfirmStatus != ConfirmStatus.Accepted)
            {
                log.Write("Receipt.Print: The receipt duplicate printing declined.", Logger.RecordType.Information);
                return ResultType.Completed;
            }

            log.Write("Receipt.Print: Printing the receipt duplicate.", Logger.RecordType.Information);
            return deviceApi.PrintMessage(receipt);
        }

        private static string ReceiptToString(XElement element, List<KeyValuePair<string, byte[]>> uploadImages)
        {
            const string startDecoratorSuffix = "On";
            const string endDecoratorSuffix = "Off";

            return GetElementDecorator(element, startDecoratorSuffix)
                + GetElementContent(element, uploadImages)
                + GetElementDecorator(element, endDecoratorSuffix);
        }
        private static string GetElementDecorator(XElement element, string suffix)
        {
            switch (element.Name.LocalName.ToLower())
            {
                case "text":
                    return GetTextDecorator(element, suffix);
                case "image":
                    return "<@Bitmap>";
                case "barcode":
                    return GetBarcodeDecorator(element, suffix);
                default:
                    return "";
            }
        }
        /// <summary>
        /// Only the first style attribute counts, and it is matched case-insensitively, so an
        /// element carries at most one style. An unrecognised style produces no markers and the
        /// text prints plain.
        /// </summary>
        private static string GetTextDecorator(XElement element, string suffix)
        {
            XAttribute style = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase));

            if (style == null)
                return "";

            switch (style.Value.ToLower())
            {
                case "bold":
                    return string.Format("<@Bold{0}>", suffix);
                case "double":
                    return string.Format("<@DoubleChar{0}>", suffix);
                case "bigchar":
                    return string.Format("<@BigChar{0}>", suffix);
                case "invert":
                    return string.Format("<@Reverse{0}>", suffix);
                default:
                    return "";
            }
        }
        private static string GetBarcodeDecorator(XElement element, string suffix)
        {
            if (suffix.Equals("On", StringComparison.OrdinalIgnoreCase))
                return GetBarcodeDecorators(element) + string.Format("<@BarCode{0}>", suffix);
            else
                return string.Format("<@BarCode{0}>", suffix);
        }
        /// <summary>
        /// Settings are joined in a fixed order: type, alignment, orientation, height, width. A
        /// missing or unrecognised attribute contributes an empty string.
        /// </summary>
        private static string GetBarcodeDecorators(XElement element)
        {
            return GetBarcodeTypeDecorator(element) +
                    GetBarcodeAlignmentDecorator(element) +
                    GetBarcodeOrientationDecorator(element) +
                    GetBarcodeHeightDecorator(element) +
                    GetBarcodeWidthDecorator(element);
        }
        private static string GetBarcodeTypeDecorator(XElement element)
        {
            XAttribute type = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("type", StringComparison.OrdinalIgnoreCase));

            if (type == null)
                return "";

            switch (type.Value.ToLower())
            {
                case "code39":
                    return "<@BarCode39>";
                case "code128":
                    return "<@BarCode128>";
                case "code25":
                    return "<@BarCode25>";
                case "ean8":
                    return "<@BarCodeEAN8>";
                case "ean13":
                    return "<@BarCodeEAN13>";
                default:
                    return "";
            }
        }
        private static string GetBarcodeAlignmentDecorator(XElement element)
        {
            XAttribute align = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("align", StringComparison.OrdinalIgnoreCase));

            if (align == null)
                return "";

            switch (align.Value.ToLower())
            {
                case "center":
                    return "<@BarCodeAlignCenter>";
                case "left":
                    return "<@BarCodeAlignLeft>";
                case "right":
                    return "<@BarCodeAlignRight>";
                default:
                    return "";
            }
        }
        private static string GetBarcodeOrientationDecorator(XElement element)
        {
            XAttribute orientation = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("orientation", StringComparison.OrdinalIgnoreCase));

            if (orientation == null)
                return "";

            switch (orientation.Value.ToLower())
            {
                case "horizontal":
                    return "<@BarCodeHorizontal>";
                case "vertical":
                    return "<@BarCodeVertical>";
                default:
                    return "";
            }
        }
        private static string GetBarcodeHeightDecorator(XElement element)
        {
            XAttribute height = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("height", StringComparison.OrdinalIgnoreCase));

            if (height == null)
                return "";

            int h;
            if (int.TryParse(height.Value, out h) && h > 0 && h < 1000)
                return string.Format("<@BarCodeHeight{0:000}>", h);

            return "";
        }
        private static string GetBarcodeWidthDecorator(XElement element)
        {
            XAttribute width = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("width", StringComparison.OrdinalIgnoreCase));

            if (width == null)
                return "";

            int w;
            if (int.TryParse(width.Value, out w) && w > 0 && w < 1000)
                return string.Format("<@BarCodeWidth{0:000}>", w);

            return "";
        }
        /// <summary>
        /// A leaf element is converted by its name. An element with child elements is replaced by
        /// its converted children, so any text placed directly inside it next to those children is
        /// ignored.
        /// </summary>
        private static string GetElementContent(XElement element, List<KeyValuePair<string, byte[]>> uploadImages)
        {
            XElement[] subElements = element.Elements().ToArray();
            if (subElements.Length == 0)
                return ElementContentToString(element, uploadImages);

            var content = new StringBuilder();
            foreach (XElement subElement in element.Elements())
                content.Append(ReceiptToString(subElement, uploadImages));
            return content.ToString();
        }
        private static string ElementContentToString(XElement element, List<KeyValuePair<string, byte[]>> uploadImages)
        {
            switch (element.Name.LocalName.ToLower())
            {
                case "text":
                    // The two-character sequence backslash n becomes a CR LF line break, so
                    // "Total\nDue" prints on two lines.
                    return element.Value.Replace(@"\n", "\r\n");
                case "barcode":
                    return element.Value;
                case "image":
                    return ImageElementToString(element, uploadImages);
                default:
                    return "";
            }
        }
        /// <summary>
        /// Returns the name that the markup uses to reference the image. A missing or empty name,
        /// or data that decodes to nothing, gives an empty string. A name with no inline data is
        /// returned without queuing any upload. Duplicate names are all queued and are uploaded in
        /// order.
        /// </summary>
        private static string ImageElementToString(XElement element, List<KeyValuePair<string, byte[]>> uploadImages)
        {
            XAttribute name = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("name", StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return "";

            string imageName = name.Value;
            if (string.IsNullOrEmpty(imageName))
                return "";

            string imageData = element.Value;
            if (string.IsNullOrEmpty(imageData))
                return imageName;

            XAttribute imageEncoding = element.Attributes().FirstOrDefault(attr => attr.Name.LocalName.Equals("encoding", StringComparison.OrdinalIgnoreCase));
            // Without an encoding attribute, the data is treated as base64.
            string encodingName = imageEncoding != null ? imageEncoding.Value : "base64";

            byte[] imageBytes = DecodeString(imageData, encodingName);
            if (imageBytes == null || imageBytes.Length == 0)
                return "";

            imageBytes = ConvertToAcceptableFormat(imageBytes);

            uploadImages.Add(new KeyValuePair<string, byte[]>(imageName, imageBytes));
            return imageName;
        }
        /// <summary>
        /// An unknown encoding returns null, which the caller turns into an empty reference.
        /// Malformed hex also yields null. Malformed base64 makes Convert.FromBase64String throw
        /// FormatException, which nothing here catches, so the exception leaves Print.
        /// </summary>
        private static byte[] DecodeString(string data, string encoding)
        {
            switch (encoding.ToLower())
            {
                case "base64":
                    return Convert.FromBase64String(data);
                case "hex":
                    {
                        byte[] result;
                        return data.TryParseHex(out result) ? result : null;
                    }
                default:
                    return null;
            }
        }
        /// <summary>
        /// Decodes the bytes into a Bitmap, passes it through ToBinaryBitmap and serialises the
        /// result with ToBmpBytes. Both bitmaps are disposed before returning.
        /// </summary>
        private static byte[] ConvertToAcceptableFormat(byte[] imageBytes)
        {
            using (Bitmap image = (Bitmap)imageBytes.ToImage())
            using (Bitmap processedImage = image.ToBinaryBitmap())
                return processedImage.ToBmpBytes();
        }
    }
}
