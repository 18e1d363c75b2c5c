/*
 * Turns request objects into XML element trees and turns XML reply strings back into objects.
 * RequestBuilder wraps the result of each object's GetNonDefaultPropsElements in the element names
 * that each request kind uses, passing a default-constructed instance of the same type kept in a
 * static field. Form requests also nest lists of inputs, prompts, buttons, check boxes and text
 * boxes, or line items and totals. ResponseParser parses a reply string into an element and fills
 * a new object from it. When parsing yields null, it throws, returns an empty array or returns an
 * error reply, depending on the method.
 */
using TaldeTo;
using LanbeNix;
using System;
using System.Xml;
using System.Xml.Linq;
using System.Linq;

namespace ObviRio
{
    #region External entities

    public static class RequestBuilder
    {
        /// <summary>
        /// Each of these default-constructed instances is created once and shared by every call,
        /// serving as the baseline argument to GetNonDefaultPropsElements for its type.
        /// </summary>
        private static readonly NorlaZa.DeviceConnectRequest DefaultDeviceConnectRequest = new NorlaZa.DeviceConnectRequest();
        private static readonly NorlaZa.DeviceTransactionConfig DefaultDeviceTransactionConfig = new NorlaZa.DeviceTransactionConfig();
        private static readonly NorlaZa.DeviceKeyedTransactionConfig DefaultDeviceKeyedTransactionConfig = new NorlaZa.DeviceKeyedTransactionConfig();
        private static readonly NorlaZa.DeviceTransactionRequest DefaultDeviceTransactionRequest = new NorlaZa.DeviceTransactionRequest();
        private static readonly NorlaZa.DeviceCancelTransactionRequest DefaultDeviceCancelTransactionRequest = new NorlaZa.DeviceCancelTransactionRequest();
        private static readonly NorlaZa.DeviceTransactionStatusRequest DefaultDeviceTransactionStatusRequest = new NorlaZa.DeviceTransactionStatusRequest();
        private static readonly ClientCredentialsRequest DefaultClientCredentialsRequestRequest = new ClientCredentialsRequest();
        private static readonly GetClientVpnPinPadsRequest DefaultGetClientVpnPinPadsRequest = new GetClientVpnPinPadsRequest();
        private static readonly NorlaZa.FormInput DefaultFormInput = new NorlaZa.FormInput();
        private static readonly NorlaZa.FormPrompt DefaultFormPrompt = new NorlaZa.FormPrompt();
        private static readonly NorlaZa.FormButton DefaultFormButton = new NorlaZa.FormButton();
        private static readonly NorlaZa.FormCheckBox DefaultFormCheckBox = new NorlaZa.FormCheckBox();
        private static readonly NorlaZa.FormTextBox DefaultFormTextBox = new NorlaZa.FormTextBox();
        private static readonly NorlaZa.transReqGUID DefaultTransRequestGuid = new NorlaZa.transReqGUID();
        private static readonly NorlaZa.FormLineItem DefaultFormLineItem = new NorlaZa.FormLineItem();
        private static readonly NorlaZa.FormLineItemTotal DefaultFormLineItemTotal = new NorlaZa.FormLineItemTotal();

        public static XElement BuildConnectTestRequest(NorlaZa.DeviceConnectRequest request)
        {
            // Produces request > connectReq > the connect object's elements.
            return new XElement("request",
                new XElement("connectReq",
                    request.GetNonDefaultPropsElements(DefaultDeviceConnectRequest)
                )
            );
        }

        /// <summary>
        /// Child order is connectReq, transConfig, transRequest. The config is typed object so that
        /// either config class can be passed; GetTransactionConfigElement picks between them.
        /// </summary>
        public static XElement BuildProcessTransactionRequest(NorlaZa.DeviceConnectRequest connectRequest,
            object transactionConfigObj,
            NorlaZa.DeviceTransactionRequest transactionRequest)
        {
            return new XElement("request",
                new XElement("connectReq", connectRequest.GetNonDefaultPropsElements(DefaultDeviceConnectRequest)),
                GetTransactionConfigElement(transactionConfigObj),
                new XElement("transRequest", transactionRequest.GetNonDefaultPropsElements(DefaultDeviceTransactionRequest))
            );
        }

        /// <summary>
        /// Tries the plain config type first, then the keyed one. Both branches emit the same
        /// transConfig tag name. Any other type, and null (since both as casts then yield null),
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static XElement GetTransactionConfigElement(object transConfigObj)
        {
            var transactionConfig = transConfigObj as NorlaZa.DeviceTransactionConfig;
            if (transactionConfig != null)
                return new XElement("transConfig", transactionConfig.GetNonDefaultPropsElements(DefaultDeviceTransactionConfig));

            var keyedTransactionConfig = transConfigObj as NorlaZa.DeviceKeyedTransactionConfig;
            if (keyedTransactionConfig != null)
                return new XElement("transConfig", keyedTransactionConfig.GetNonDefaultPropsElements(DefaultDeviceKeyedTransactionConfig));

            throw new ArgumentOutOfRangeException(nameof(transConfigObj), "GetTransactionConfigElement. The type of the parameter is not supported");
        }

        public static XElement BuildCancelTransactionRequest(NorlaZa.DeviceCancelTransactionRequest request)
        {
            // Unlike the connect and transaction builders, the cancel, status, credentials and
            // pinpad builders put the object's elements directly under request, with no inner
            // wrapping element.
            return new XElement("request", request.GetNonDefaultPropsElements(DefaultDeviceCancelTransactionRequest));
        }

        public static XElement BuildCheckTransactionStatusRequest(NorlaZa.DeviceTransactionStatusRequest request)
        {
            return new XElement("request", request.GetNonDefaultPropsElements(DefaultDeviceTransactionStatusRequest));
        }

        public static XElement BuildCredentialsRequest(ClientCredentialsRequest request)
        {
            return new XElement("request", request.GetNonDefaultPropsElements(DefaultClientCredentialsRequestRequest));
        }

        public static XElement BuildGetClientVpnPinPadsRequest(GetClientVpnPinPadsRequest request)
        {
            return new XElement("request", request.GetNonDefaultPropsElements(DefaultGetClientVpnPinPadsRequest));
        }

        public static XElement BuildProcessFormStartRequest(NorlaZa.formRequest formRequest)
        {
            // The root here is formRequest rather than request, and connectReq comes before
            // formReq.
            return new XElement("formRequest",
                new XElement("connectReq", formRequest.connectReq.GetNonDefaultPropsElements(DefaultDeviceConnectRequest)),
                AddFormReqParameters(formRequest.formReq)
            );
        }

        public static XElement BuildProcessFormStartGuidRequest(NorlaZa.formRequestGUID formRequestGuid)
        {
            // Same shape as the start request, but guidReq takes the place of connectReq and is
            // built against the transReqGUID default.
            return new XElement("formRequest",
                new XElement("guidReq", formRequestGuid.guidReq.GetNonDefaultPropsElements(DefaultTransRequestGuid)),
                AddFormReqParameters(formRequestGuid.formReq)
            );
        }

        private static XElement AddFormReqParameters(NorlaZa.DeviceFormRequest formReq)
        {
            // FormName is always written; a null name gives an empty FormName element.
            var xml = new XElement("formReq",
                new XElement("FormName", formReq.FormName)
            );

            // Each list is added only when non-null. An empty but non-null list still yields an
            // empty wrapper such as Inputs, and each item is wrapped in a singular tag and built
            // against its own type's default.
            if (formReq.Inputs != null)
                xml.Add(
                    new XElement("Inputs", formReq.Inputs.Select(input => new XElement("FormInput", input.GetNonDefaultPropsElements(DefaultFormInput))))
                );
            if (formReq.Prompts != null)
                xml.Add(
                    new XElement("Prompts", formReq.Prompts.Select(input => new XElement("FormPrompt", input.GetNonDefaultPropsElements(DefaultFormPrompt))))
                );

            if (formReq.Buttons != null)
                xml.Add(
                    new XElement("Buttons", formReq.Buttons.Select(input => new XElement("FormButton", input.GetNonDefaultPropsElements(DefaultFormButton))))
                );
            if (formReq.CheckBoxes != null)
                xml.Add(
                    new XElement("CheckBoxes", formReq.CheckBoxes.Select(input => new XElement("FormCheckBox", input.GetNonDefaultPropsElements(DefaultFormCheckBox))))
                );
            if (formReq.TextBoxes != null)
                xml.Add(
                    new XElement("TextBoxes", formReq.TextBoxes.Select(input => new XElement("FormTextBox", input.GetNonDefaultPropsElements(DefaultFormTextBox))))
                );

            return xml;
        }

        public static XElement BuildProcessFormLineItemRequest(NorlaZa.formLineItemRequest formLineItemRequest)
        {
            // The root is formRequestGUID, with guidReq first and the line item payload after it.
            return new XElement("formRequestGUID",
                new XElement("guidReq", formLineItemRequest.guidReq.GetNonDefaultPropsElements(DefaultTransRequestGuid)),
                AddFormLineItemsParameters(formLineItemRequest.formLineItemReq)
            );
        }

        private static XElement AddFormLineItemsParameters(NorlaZa.DeviceFormLineItemRequest formReq)
        {
            // ControlId and ClearDisplay are always written; LineItems and LineItemTotals are
            // added below only when non-null, in that order.
            var xml = new XElement("formLineItemReq",
                new XElement("ControlId", formReq.ControlId),
                new XElement("ClearDisplay", formReq.ClearDisplay)
            );

            if (formReq.LineItems != null)
                xml.Add(
                    new XElement("LineItems", formReq.LineItems.Select(input => new XElement("FormLineItem", input.GetNonDefaultPropsElements(DefaultFormLineItem))))
                );
            if (formReq.LineItemTotals != null)
                xml.Add(
                    new XElement("LineItemTotals", formReq.LineItemTotals.Select(input => new XElement("FormLineItemTotal", input.GetNonDefaultPropsElements(DefaultFormLineItemTotal))))
                );

            return xml;
        }

        public static XElement BuildTransRequestGuidRequest(NorlaZa.transReqGUID transRequestGuid)
        {
            // The root is transReqGUID itself, with no request wrapper.
            return new XElement("transReqGUID",
                transRequestGuid.GetNonDefaultPropsElements(DefaultTransRequestGuid)
            );
        }
    }

    internal static class ResponseParser
    {
        /// <summary>
        /// T must be a class with a public parameterless constructor. A null from ParseXml raises
        /// XmlException; otherwise a fresh T is filled from the root element, and SetObjectValues's
        /// return value is what the caller gets.
        /// </summary>
        public static T Parse<T>(string reply) where T : class, new()
        {
            var xElement = reply.ParseXml();
            if (xElement == null)
                throw new XmlException("Failed to parse the reply");

            var resultObj = new T();

            return resultObj.SetObjectValues(xElement);
        }

        public static VpnBox[] ParseVpnIds(string vpnIdsList)
        {
            var listRoot = vpnIdsList.ParseXml();
            if (listRoot == null)
                return new VpnBox[0];

            // Every direct child of the root becomes one VpnBox whatever its tag name. An
            // unparsable list returns an empty array instead of throwing, so callers see the same
            // result for a bad reply and an empty list.
            return listRoot.Elements()
                .Select(vpnBoxElement => (new VpnBox()).SetObjectValues(vpnBoxElement))
                .ToArray();
        }

        public static VpnPinPad[] ParseVpnPinPads(string pinPadsData)
        {
            var listRoot = pinPadsData.ParseXml();
            if (listRoot == null)
                return new VpnPinPad[0];

            // Same approach as ParseVpnIds, one VpnPinPad per direct child element.
            return listRoot.Elements()
                .Select(vpnBoxElement => (new VpnPinPad()).SetObjectValues(vpnBoxElement))
                .ToArray();
        }

        public static NorlaZa.GetFormRepliesReply ParseFormReplies(string response)
        {
            // Unlike Parse<T>, a parse failure here returns an error reply with response "Error"
            // and responsecode "2" rather than throwing.
            var xElement = response.ParseXml();
            if (xElement == null)
                return new NorlaZa.GetFormRepliesReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Unable to parse the XML response from the VPN server"
                };

            // The replies list must be non-null after SetObjectValues for the AddRange below to
            // work.
            var resultObj = new NorlaZa.GetFormRepliesReply().SetObjectValues(xElement);
            
            // When the replies element is absent, the list is left as SetObjectValues produced it.
            var repliesXml = xElement.Element("replies");
            if (repliesXml != null)
                resultObj.replies.AddRange(repliesXml.Elements().Select(replyStr => replyStr.Value));
            
            return resultObj;
        }
    }

    #endregion
}
