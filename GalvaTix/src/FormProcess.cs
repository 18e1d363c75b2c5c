/*
 * Drives forms on a device through a command manager: client form requests become queued device
 * commands, and device responses come back through a callback that the constructor registers,
 * where they are mapped to replies for the client. Start picks one command kind from the first
 * input: static form, numeric, alphanumeric, terms and conditions, or signature. Update, LineItem
 * and End queue follow-up commands for the form on screen. Signature capture is handed to a
 * SignatureCapture object; the callback routes signature and variable responses to it, and its
 * events produce the replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaldaRio;
using RaldaRio.Commands;
using NorlaZa;

namespace GalvaTix
{
    public class FormProcess
    {
        private CommandManager CmdManager { get; set; }

        private Action<DeviceFormReply> ReplyToClient { get; set; }

        private Action<string> ClientLog { get; set; }

        /// <summary>
        /// Set only when Start receives a signature input; the callback and the signature reply
        /// read it, and both cope with it being null.
        /// </summary>
        private SignatureCapture CaptureSignature { get; set; }

        public FormProcess(CommandManager cmdManager, Action<DeviceFormReply> replyToClient, Action<string> clientLog)
        {
            CmdManager = cmdManager;
            // Null delegates are replaced by no-ops, so the reply paths can invoke them without
            // checking.
            ReplyToClient = replyToClient ?? (_ => { });
            ClientLog = clientLog ?? (_ => { });
            if (CmdManager == null)
            {
                // Without a command manager, an error reply goes out and the callback is never
                // registered, so this object receives no device responses.
                InvokeErrorReplyToClient("The command manager object is not instantiated.");
                return;
            }

            // A missing connection only reports an error; the callback is still registered below.
            if (!CmdManager.Connected)
                InvokeErrorReplyToClient("Not connected.");
            
            CmdManager.SetCallback(ResponseCallback); 
        }

        public void Start(DeviceFormRequest request)
        {
            // Only the first input picks the command, and any later inputs are ignored. If the
            // first input sets none of the flags, nothing is queued. The numeric and alpha
            // requests take the first prompt's text (or an empty string) and turn the mask
            // character into a one-character string.
            if (request.Inputs.Length == 0)// There is no tag input.
            {
                DisplayFormWithoutInputs(request);
            }
            else if (request.Inputs[0].IsNumeric)
                CmdManager.EnqueueRequest(new NumericInputRequest(new string(request.Inputs[0].CharacterMask, 1), request.Inputs[0].MinLength, request.Inputs[0].MaxLength, request.Prompts?.Length > 0 ? request.Prompts[0].Text : "", request.Inputs[0].FormatSpecifier, request.FormName));
            else if (request.Inputs[0].IsAlphaNumeric)
                CmdManager.EnqueueRequest(new AlphaInputRequest(new string(request.Inputs[0].CharacterMask, 1), request.Inputs[0].MinLength, request.Inputs[0].MaxLength, request.Prompts?.Length > 0 ? request.Prompts[0].Text : "", request.Inputs[0].FormatSpecifier, request.FormName));
            else if (request.Inputs[0].IsTC)
            {
                // int.Parse throws on a non-numeric TCFile before anything is queued.
                var tcFileValue = int.Parse(request.Inputs[0].TCFile);
                CmdManager.EnqueueRequest(new TermsAndConditionsRequest(false, tcFileValue, 0, request.FormName));
            }
            else if (request.Inputs[0].IsSignature)
            {
                string promptText = request.Prompts?.Length > 0 ? request.Prompts[0].Text : "";
                // When the first prompt is missing or empty, the fixed value "165" is passed in
                // its place.
                CaptureSignature = new SignatureCapture(CmdManager, request.FormName, !String.IsNullOrEmpty(promptText) ? promptText : "165");
                // Handlers are attached before Start so that results raised during capture reach
                // the client.
                CaptureSignature.SignatureObtained += (sender, args) => InvokeSignatureReplyToClient();
                CaptureSignature.Error += (sender, args) => InvokeErrorReplyToClient(args.ErrorMessage);
                CaptureSignature.Start();
            }  
        }

        public void Update(DeviceFormRequest request)
        {
            // Only forms without inputs can be updated: both a null Inputs and a non-empty Inputs
            // throw.
            if ((request.Inputs == null) || (request.Inputs.Length != 0))
                throw new NotImplementedException();

            var promptData = GetElementsData(request.Prompts, FormElementType.Text);
            var buttonData = GetElementsData(request.Buttons, FormElementType.Button);
            var buttonVisibility = GetElementsVisibility(request.Buttons, FormElementType.Button);
            
            // Everything goes out in a single update command. For example, 2 prompts and 1 button
            // give 4 elements: 2 texts, the button text and the button visibility.
            var dataFormElement = promptData.Concat(buttonData).Concat(buttonVisibility).ToArray();
                
            UpdateFormElements(dataFormElement);
        }

        public void LineItem(DeviceFormLineItemRequest formLineItemRequest)
        {
            // Resetting to form entry first means the line items are written onto a fresh form.
            if (formLineItemRequest.ClearDisplay)
                CmdManager.EnqueueRequest(new SoftReset(ResetType.ResetToFormEntry));

            foreach (var formLineItem in formLineItemRequest.LineItems)
            {
                CmdManager.EnqueueRequest(new SetVariableRequest((VariableId)Enum.ToObject(typeof(VariableId), formLineItem.LineNumber + 111), formLineItem.Text, false));
            }
        }

        public void End()
        {
            CmdManager.EnqueueRequest(new SoftReset(ResetType.ResetToFormEntry));
        }

        private void DisplayFormWithoutInputs(DeviceFormRequest request)
        {
            var promptData = GetElementsData(request.Prompts, FormElementType.Text);
            var buttonData = GetElementsData(request.Buttons, FormElementType.Button);
            var checkBoxesState = GetCheckBoxesStates(request.CheckBoxes);

            // Prompt and button texts travel with the form entry command. Button visibility is
            // queued afterwards as a separate update, so it applies to the form once it is shown.
            var command = new FormEntryRequest(request.FormName, promptData.Concat(buttonData), checkBoxesState);
            CmdManager.EnqueueRequest(command);

            var buttonVisibility = GetElementsVisibility(request.Buttons, FormElementType.Button);
            UpdateFormElements(buttonVisibility.ToArray());
        }
        
        private void UpdateFormElements(FormElementData[] elementsData)
        {
            // With nothing to change, for example a request with no buttons, no command is queued.
            if (elementsData.Length == 0)
                return;
            
            // These are three parallel arrays: index i of each one describes the same element.
            var updateFormElement = new UpdateFormElement(
                elementsData.Select(element => element.Type).ToArray(),
                elementsData.Select(element => element.Id).ToArray(),
                elementsData.Select(element => element.Value).ToArray());

            CmdManager.EnqueueRequest(updateFormElement);
        }

        private void InvokeErrorReplyToClient(string errorMessage)
        {
            if (ReplyToClient == null)
                return;
            
            // Errors use response code "2" and an empty ExitType, which sets them apart from
            // device failures (code "1").
            ReplyToClient(new DeviceFormReply() { response = "Error", responsecode = "2", description = errorMessage, ExitType = string.Empty });
        }

        private void InvokeSignatureReplyToClient()
        {
            if (ReplyToClient == null)
                return;
            
            // ExitCode 255 marks the absence of an exit code, as in the other input replies. The
            // signature falls back to an empty string when there is no capture or it returns null.
            ReplyToClient(new DeviceFormReply()
            {
                response = "Success",
                responsecode = "0",
                description = "OK",
                ExitType = string.Empty,
                ExitCode = 255,
                Signature = CaptureSignature?.GetObtainedSignature() ?? string.Empty
            });
        }

        /// <summary>
        /// Id and Text are bound at runtime on each element. Select is lazy, so a missing member
        /// only throws when the result is enumerated. A null collection yields an empty sequence.
        /// </summary>
        private static IEnumerable<FormElementData> GetElementsData(IEnumerable<dynamic> elements, FormElementType elementType)
        {
            return elements != null
                    ? elements.Select(element => new FormElementData(elementType, element.Id, element.Text))
                    : new FormElementData[0];
        }

        private static IEnumerable<FormElementData> GetElementsVisibility(IEnumerable<dynamic> elements, FormElementType elementType)
        {
            var elementsVisbility = elements != null
                                ? elements.Select(element => new FormElementVisibility(elementType, element.Id, element.Visible))
                                : new FormElementVisibility[0];
            
            return elementsVisbility;
        }
        
        private static IEnumerable<FormCheckBoxState> GetCheckBoxesStates(IEnumerable<dynamic> elements)
        {
            return elements != null
                   ? elements.Select(element => new FormCheckBoxState(element.Id, element.Checked))
                   : new FormCheckBoxState[0];
        }

        #region Response Callback

        /// <summary>
        /// Commands that the host sent are skipped, so only device messages are handled. Form
        /// entry, numeric, SAI and terms responses produce a reply here; signature and get-variable
        /// responses go to the signature capture; everything else is dropped.
        /// </summary>
        private void ResponseCallback(Command deviceResponse)
        {
            if (deviceResponse.FromTo == CommandDirection.FromHost)
                return;
            
            DeviceFormReply reply;
            switch (deviceResponse.MessageID)
            {
                case RBA_SDK.MESSAGE_ID.MESSAGE_ID_FORM_ENTRY:
                    reply = GetReplyBasedOnFormEntryResponse(deviceResponse);
                    break;

                case RBA_SDK.MESSAGE_ID.MESSAGE_ID_NUM_INPUT:
                    {
                        reply = GetReplyBasedOnInputResponse(deviceResponse,
                            exitTypeId: RBA_SDK.PARAMETER_ID.PARAM_ID_NUM_INPUT_EXIT_TYPE,
                            inputDataId: RBA_SDK.PARAMETER_ID.PARAM_ID_NUM_INPUT_DATA);
                        break;
                    }
                    
                case RBA_SDK.MESSAGE_ID.MESSAGE_ID_SAI:
                    {
                        reply = GetReplyBasedOnInputResponse(deviceResponse,
                            exitTypeId: RBA_SDK.PARAMETER_ID.PARAM_ID_SAI_EXIT_TYPE,
                            inputDataId: RBA_SDK.PARAMETER_ID.PARAM_ID_SAI_DATA);
                        break;
                    }

                case RBA_SDK.MESSAGE_ID.MESSAGE_ID_FORM_TC:
                    reply = GetReplyBasedOnTermAndCondResponse(deviceResponse);
                    // Offline is queued only after the response has parsed. If the exit code fails
                    // to parse, the exception leaves the callback, so neither Offline nor a reply
                    // is sent.
                    CmdManager.EnqueueRequest(new Offline(CommandDirection.FromHost));
                    break;

                case RBA_SDK.MESSAGE_ID.MESSAGE_ID_FORM_SIGNATURE:
                case RBA_SDK.MESSAGE_ID.MESSAGE_ID_GET_VARIABLE:
                    {
                        if (CaptureSignature != null)
                            CaptureSignature.ProcessResponseFromDevice(deviceResponse);

                        // No reply is sent from here: signature replies come from the capture's
                        // events. Without an active capture, these responses are simply discarded.
                        return;
                    }
                default:
                    return;
            }
            
            ReplyToClient(reply);
        }

        private DeviceFormReply GetReplyBasedOnFormEntryResponse(Command deviceResponse)
        {
            // Only exit type "0" counts as success. For example, "1" gives Fail with code "1".
            // Button states are returned in both cases.
            var exitType = deviceResponse.GetResponseParameterValue(RBA_SDK.PARAMETER_ID.PARAM_ID_EXIT_TYPE);
            var buttonStates = deviceResponse.GetResponseButtonStates();

            if (exitType != "0")
            {
                return new DeviceFormReply()
                {
                    response = "Fail",
                    responsecode = "1",
                    description = "Call failed",
                    ExitType = exitType,
                    ButtonStates = buttonStates
                };
            }

            return new DeviceFormReply()
            {
                response = "Success",
                responsecode = "0",
                description = "OK",
                ExitType = exitType,
                ExitCode = 255, /* There is no Exit Code for FormEntry */
                ButtonStates = buttonStates
            };
        }

        private DeviceFormReply GetReplyBasedOnTermAndCondResponse(Command deviceResponse)
        {
            var exitType = deviceResponse.GetResponseParameterValue(RBA_SDK.PARAMETER_ID.PARAM_ID_TC_EXIT_TYPE);

            var exitCode = deviceResponse.GetResponseParameterValue(RBA_SDK.PARAMETER_ID.PARAM_ID_TC_EXIT_CODE);
            // The exit code must parse as a byte (0–255). A value such as "300" or an empty string
            // throws instead of producing a reply.
            if (!byte.TryParse(exitCode, out var exitCodeValue))
                throw new ApplicationException("Unable to parse the exit code to byte");

            // Unlike numeric and SAI input, only exit type "0" is a success here.
            if (exitType != "0")
            {
                return new DeviceFormReply()
                {
                    response = "Fail",
                    responsecode = "1",
                    description = "Call failed",
                    ExitType = exitType,
                    ExitCode = exitCodeValue
                };
            }

            return new DeviceFormReply()
            {
                response = "Success",
                responsecode = "0",
                description = "OK",
                ExitType = exitType,
                ExitCode = exitCodeValue
            };
        }

        private DeviceFormReply GetReplyBasedOnInputResponse(Command deviceResponse, RBA_SDK.PARAMETER_ID exitTypeId, RBA_SDK.PARAMETER_ID inputDataId)
        {
            var exitType = deviceResponse.GetResponseParameterValue(exitTypeId);
            // Every parameter that carries the input data id becomes one input state with an empty
            // InputId. A null value is sent as the literal text "null".
            var inputStates = deviceResponse.ResponseParameterList
                                            .Where(respParam => respParam.ParameterId == inputDataId)
                                            .Select(respParam => new FormInputState() { InputId = string.Empty, Text = respParam.Value ?? "null" })
                                            .ToArray();

            // Exit types "0", "1" and "2" all count as success for input prompts. For example, "3"
            // gives Fail with the collected inputs still attached.
            var isValidExitType = exitType == "0"
                                || exitType == "1"
                                || exitType == "2";
            if (!isValidExitType)
            {
                return new DeviceFormReply()
                {
                    response = "Fail",
                    responsecode = "1",
                    description = "Call failed",
                    ExitType = exitType,
                    InputStates = inputStates
                };
            }

            return new DeviceFormReply()
            {
                response = "Success",
                responsecode = "0",
                description = "OK",
                ExitType = exitType,
                ExitCode = 255, /* There is no Exit Code for SAI or NumInput */
                InputStates = inputStates
            };
        }
        #endregion
    }
}
