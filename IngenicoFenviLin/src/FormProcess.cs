using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using IngenicoCommands;
using TaldeTo.Devices;
using NorlaZa;

namespace IngenicoFenviLin
{
	/// <summary>
	/// The form processor.
	/// </summary>
	internal class FormProcess
	{
		/// <summary>
		/// The commands.
		/// </summary>
		Commands _commands;

		/// <summary>
		/// The client log callback.
		/// </summary>
		Action<string> _clientLogCallback;
				
		/// <summary>
		/// The log synchronization object.
		/// </summary>
		static object logSyncObj = new object();
		
		/// <summary>Set the callback on this property for form commands (entry, updateform, inputs, termsandcond, and signature)</summary>
		internal Action<DeviceFormReply> ClientFormCallback { get; set; }
		
		/// <summary>Creates an instance of the form processor and connects it to the device commands.</summary>
		/// <param name="commands"></param>
		/// <param name="clientLogCallback"></param>
		internal FormProcess(Commands commands, Action<string> clientLogCallback)
		{
			_commands = commands;
			// Only one handler can sit on the commands object, so building a second FormProcess on
			// the same Commands takes over all responses. End detaches it again.
			_commands.ClientCallback = ResponseCallback;
			_clientLogCallback = clientLogCallback;
		}
		
		/// <summary>Starts a fixed form entry or a single input (numeric, alphanumeric, acceptance of Terms and Conditions, signature capture) on the POS display with a list of buttons and/or an optional scrollable message window to the right of the input box.</summary>
		/// <param name="req"></param>
		internal void Start(DeviceFormRequest req)
		{
			// A null or empty Inputs array means a fixed form. Otherwise only Inputs[0] is used,
			// and if none of its type flags is set, nothing is sent.
			if (req.Inputs == null || req.Inputs.Length == 0) //fixed form entry
			{
				List<FormElementType> textElementType = new List<FormElementType>();
				List<string> textElementId = new List<string>();
				List<string> textElementValue = new List<string>();
				List<string> buttonId = new List<string>();
				List<string> buttonVisible = new List<string>();
				List<string> checkboxId = new List<string>();
				List<string> checkboxChecked = new List<string>();
				GetElements(req, textElementType, textElementId, textElementValue, buttonId, buttonVisible, checkboxId, checkboxChecked);
				
				//call command to start the form entry
				_commands.FormEntryRequest(req.FormName, textElementType.ToArray(), textElementId.ToArray(), textElementValue.ToArray(), checkboxId.ToArray(), checkboxChecked.ToArray());

				//The entry window does not visually appear until the first update.
				//If any buttons are invisible, update them after a short delay.
				if (buttonId.Count > 0)
				{
					// This blocks the calling thread for about 1.1 s whenever the request has any
					// buttons, visible or hidden, because the button visibility update is only
					// honoured once the entry window is showing.
					Thread.Sleep(1100);
					// Every button gets a Button type entry so the type, id and visibility arrays
					// stay aligned by index.
					FormElementType[] buttonTypes = new FormElementType[buttonId.Count];
					for (int i = 0; i < buttonTypes.Length; i++)
						buttonTypes[i] = FormElementType.Button;
					_commands.UpdateFormElement(buttonTypes, buttonId.ToArray(), buttonVisible.ToArray());
				}
			}
			else if (req.Inputs[0].IsNumeric) //numeric input
			{
				_commands.NumericInputRequest(new String(req.Inputs[0].CharacterMask, 1), req.Inputs[0].MinLength, req.Inputs[0].MaxLength,
											  req.Prompts != null && req.Prompts.Length > 0 ? req.Prompts[0].Text : "", req.Inputs[0].FormatSpecifier, req.FormName);
			}
			else if (req.Inputs[0].IsAlphaNumeric) //alpha-numeric input
			{
				_commands.AlphaInputRequest(new String(req.Inputs[0].CharacterMask, 1), req.Inputs[0].MinLength, req.Inputs[0].MaxLength,
											  req.Prompts != null && req.Prompts.Length > 0 ? req.Prompts[0].Text : "", req.Inputs[0].FormatSpecifier, req.FormName);
			}
			else if (req.Inputs[0].IsTC) //terms and cond input
			{
				// TCFile must hold an integer string; anything else makes Int32.Parse throw
				// FormatException before any command is sent.
				int tc = Int32.Parse(req.Inputs[0].TCFile);
				_commands.TermsAndConditions(false, tc, 0, req.FormName);
			}
			else if (req.Inputs[0].IsSignature) //signature input
			{
				_commands.SignatureRequest(req.Prompts != null && req.Prompts.Length > 0 ? req.Prompts[0].Text : "", req.FormName);
			}
		}
		
		/// <summary>Updates all form elements. If the form ID does not match the currently displayed form, an error is returned. The id, type, count, and sequence of elements must also match.  Updating a particular form element with the same value does nothing.</summary>
		/// <param name="req"></param>
		internal void Update(DeviceFormRequest req)
		{
			//update command can't be called for input requests - which don't have elements
			if (req.Inputs == null || req.Inputs.Length == 0) //fixed form entry
			{
				//We list the elements separately, but combine them here because the commands get them together.
				List<FormElementType> textElementType = new List<FormElementType>();
				List<string> textElementId = new List<string>();
				List<string> textElementValue = new List<string>();
				List<string> buttonId = new List<string>();
				List<string> buttonVisible = new List<string>();
				// The checkbox lists are passed as null, so checkboxes are never part of an
				// update, only of the initial FormEntryRequest.
				GetElements(req, textElementType, textElementId, textElementValue, buttonId, buttonVisible, null, null);
				
				//now we add the button elements in.
				for (int i = 0; i < buttonId.Count; i++)
					textElementType.Add(FormElementType.Button);
				// Order matters: all text elements (prompts, then button captions) come before the
				// button visibility entries. The three lists must stay index-aligned; for example,
				// 2 prompts and 3 buttons give 5 or more text entries followed by 3 Button
				// entries.
				textElementId.AddRange(buttonId);
				textElementValue.AddRange(buttonVisible);

				//call command to update the form elements
				_commands.UpdateFormElement(textElementType.ToArray(), textElementId.ToArray(), textElementValue.ToArray());
			}
		}
		
		/// <summary>Updates or clears the secondary display adjacent to the primary display with a scrollable list of text lines. It is typically used to convey transaction information to the cardholder such as an itemized list of purchases (“line items”).</summary>
		/// <param name="formLineItemRequest"></param>
		internal void LineItem(DeviceFormLineItemRequest formLineItemRequest)
		{
			//Clears the line item display
			if (formLineItemRequest.ClearDisplay)
			{
				// The display is cleared before the new lines are written, so a request that both
				// clears and sets lines ends up showing only its own lines.
				_commands.SoftReset(ResetType.LineItemDisplayClear);
			}
			
			//Sets text (up to 40 bytes (<= 20 character lines=) into secondary region of display
			foreach (var lineItem in formLineItemRequest.LineItems)
			{
				// Each line is written by its LineNumber. Lines that are not cleared or
				// overwritten keep their previous text.
				_commands.SetVariable(lineItem.LineNumber, lineItem.Text);
			}
		}
		
		internal void End()
		{
			// After End, _commands is null, so any further call on this instance throws
			// NullReferenceException.
			_commands.SoftReset(ResetType.LineItemDisplayClear);
			_commands.ClientCallback = null;
			_commands = null;
		}
		
		/// <summary>
		/// Gets the elements of request.
		/// </summary>
		/// <param name="req">Request.</param>
		/// <param name="textElementType">Text element's element type.</param>
		/// <param name="textElementId">Text element's identifier.</param>
		/// <param name="textElementValue">Text element's value.</param>
		/// <param name="buttonId">Button identifier.</param>
		/// <param name="buttonVisible">Buttons visible.</param>
		/// <param name="checkboxId">Checkbox's id.</param>
		/// <param name="checkboxChecked">Checkbox checked states ("1" or "0").</param>
		void GetElements(DeviceFormRequest req, List<FormElementType> textElementType, List<string> textElementId, List<string> textElementValue,
						 List<string> buttonId, List<string> buttonVisible, List<string> checkboxId, List<string> checkboxChecked)
		{
			if (req.Prompts != null) //prompt "Text" elements
			{
				foreach (FormPrompt prompt in req.Prompts)
				{
					textElementType.Add(FormElementType.Text);
					textElementId.Add(prompt.Id);
					textElementValue.Add(prompt.Text);
				}
			}
			if (req.Buttons != null) //button elements - note that invisible buttons do not yet have their value (text) set.
			{
				foreach (FormButton button in req.Buttons)
				{
					//Text elements for buttons need to be sent first. We don't have a TextElementType declaration at this point.
					if (!String.IsNullOrEmpty(button.Text))
					{
						// A button's caption is sent as a Button-typed entry in the text lists.
						// Buttons with empty text are left out here, but they are still listed
						// below for visibility.
						textElementType.Add(FormElementType.Button);
						textElementId.Add(button.Id);
						textElementValue.Add(button.Text);
					}
					buttonId.Add(button.Id);
					// Every button gets a visibility entry, even when its caption was skipped, so
					// buttonId and buttonVisible always have one entry per request button.
					buttonVisible.Add(button.Visible ? "S" : "H"); //'S' if the button is to be visible, 'H' if it is to be invisible
				}
			}
			if (req.CheckBoxes != null && checkboxId != null && checkboxChecked != null)
			{
				foreach (FormCheckBox check in req.CheckBoxes)
				{
					checkboxId.Add(check.Id);
					checkboxChecked.Add(check.Checked ? "1" : "0");
				}
			}
		}

		/// <summary>
		/// Handles the response callback messages.
		/// </summary>
		/// <param name="c">The response command.</param>
		/// <param name="parameters">Associated parameters.</param>
		/// <param name="tags">The tags (unused).</param>
		/// <param name="isDeviceBound">If true, a message was sent to the device.</param>
		void ResponseCallback(CommandId c, List<KeyValuePair<string, string>> parameters, List<Tag> tags, bool isDeviceBound)
		{
			// Messages going to the device are only logged. Replies are built and passed to
			// ClientFormCallback only for the five response kinds below; any other incoming
			// command is neither logged nor answered.
			if (isDeviceBound)
			{
				LogCallback(c, parameters, tags, isDeviceBound);
				return;
			}

			List<FormButtonState> formButtonStates = new List<FormButtonState>();
			List<FormInputState> formInputStates = new List<FormInputState>();
			DeviceFormReply formReply = new DeviceFormReply();
			
			switch (c)
			{
			case CommandId.EntryResponse:
				LogCallback(c, parameters, tags, isDeviceBound);
				foreach (KeyValuePair<string, string> param in parameters)
				{
					switch (param.Key)
					{
					case "FormEntryRESExitType":
						// Only "0" counts as success for a form. Cancel, timeout and a button
						// press all produce a "Fail" reply, with ExitType keeping the raw value so
						// the caller can tell them apart.
						if (param.Value.Equals("0")) //Complete (Enter key)
						{
							formReply.response = "Success";
							formReply.responsecode = "0";
							formReply.description = "OK";
						}
						else //"1" - Cancel (Cancel or Clear key), "2" - Timeout, "3" - Button pressed.
						{
							formReply.response = "Fail";
							formReply.responsecode = "1";
							formReply.description = "Call Failed";
						}
						formReply.ExitType = param.Value;
						formReply.ExitCode = 0xff; //set to "255" for forms, numeric, alpha-num.
						break;
					case "FormEntryRESKeyId":
						if (!String.IsNullOrEmpty(param.Value))
							formButtonStates.Add(new FormButtonState() { Id = param.Value });
						break;
					case "FormEntryRESButtonId":
						if (!String.IsNullOrEmpty(param.Value))
							formButtonStates.Add(new FormButtonState() { Id = param.Value });
						break;
					case "FormEntryRESButtonState":
						if (!String.IsNullOrEmpty(param.Value))
							formButtonStates[formButtonStates.Count - 1].Checked = param.Value;
						break;
					}
				}
				formReply.ButtonStates = formButtonStates.ToArray();
				formReply.InputStates = formInputStates.ToArray();
				// The callback runs on whatever thread delivers the response. If
				// ClientFormCallback has not been set, this throws NullReferenceException.
				ClientFormCallback.Invoke(formReply);
				break;
			case CommandId.NumericInputResponse:
				LogCallback(c, parameters, tags, isDeviceBound);
				foreach (KeyValuePair<string, string> param in parameters)
				{
					switch (param.Key)
					{
					case "NumericInputRESExitType":
						// Exit types "0", "1" and "2" are all reported as success; anything else
						// is reported as failure.
						if (param.Value.Equals("0") || param.Value.Equals("1") || param.Value.Equals("2")) //Device Response
						{
							formReply.response = "Success";
							formReply.responsecode = "0";
							formReply.description = "OK";
						}
						else //"SCDD_ERR_DISPLAY_TIMEOUT = 109" and "SCDD_ERR_DISPLAY_ERROR = 110".
						{
							formReply.response = "Fail";
							formReply.responsecode = "1";
							formReply.description = "Call Failed";
						}
						formReply.ExitType = param.Value;
						formReply.ExitCode = 0xff; //set to "255", ExitCode for numeric, alphanum and TC not set by commands.
						break;
					case "NumericInputRESInputData":
						// A null input value becomes the literal text "null", not an empty string.
						formInputStates.Add(new FormInputState() { InputId = "", Text = param.Value != null ? param.Value : "null" });
						break;
					}
				}
				formReply.ButtonStates = formButtonStates.ToArray();
				formReply.InputStates = formInputStates.ToArray();
				ClientFormCallback.Invoke(formReply);
				break;
			case CommandId.AlphaInputResponse:
				LogCallback(c, parameters, tags, isDeviceBound);
				foreach (KeyValuePair<string, string> param in parameters)
				{
					switch (param.Key)
					{
					case "AlphaInputRESExitType":
						if (param.Value.Equals("0") || param.Value.Equals("1") || param.Value.Equals("2")) //Device Response
						{
							formReply.response = "Success";
							formReply.responsecode = "0";
							formReply.description = "OK";
						}
						else //"SCDD_ERR_DISPLAY_TIMEOUT = 109" and "SCDD_ERR_DISPLAY_ERROR = 110".
						{
							formReply.response = "Fail";
							formReply.responsecode = "1";
							formReply.description = "Call Failed";
						}
						formReply.ExitType = param.Value;
						formReply.ExitCode = 0xff; //set to "255", ExitCode for numeric, alphanum and TC not set by commands.
						break;
					case "AlphaInputRESInputData":
						// A null input value becomes the literal text "null", not an empty string.
						formInputStates.Add(new FormInputState() { InputId = "", Text = param.Value != null ? param.Value : "null" });
						break;
					}
				}
				formReply.ButtonStates = formButtonStates.ToArray();
				formReply.InputStates = formInputStates.ToArray();
				ClientFormCallback.Invoke(formReply);
				break;
			case CommandId.TermsAndConditionsResponse:
				LogCallback(c, parameters, tags, isDeviceBound);
				foreach (KeyValuePair<string, string> param in parameters)
				{
					switch (param.Key)
					{
					case "TermsAndConditionsRESSignatureOnAccept":
						switch (param.Value)
						{
						case "0":
							formReply.response = "Success";
							formReply.responsecode = "0";
							formReply.description = "OK";
							break;
						default:
							formReply.response = "Fail";
							formReply.responsecode = "1";
							formReply.description = "Call Failed";
							break;
						}
						// The reply has no default ExitCode here; it is set only when a
						// key-pressed parameter arrives.
						formReply.ExitType = param.Value;
						break;
					case "TermsAndConditionsRESKeyPressed":
						if (!String.IsNullOrEmpty(param.Value))
							formReply.ExitCode = (byte) param.Value[0];
						break;
					}
				}
				formReply.ButtonStates = formButtonStates.ToArray();
				formReply.InputStates = formInputStates.ToArray();
				ClientFormCallback.Invoke(formReply);
				// The terminal is taken offline only after the client callback has returned, with
				// a further 1 s wait. This callback thread is held for the callback's run time
				// plus that second.
				Thread.Sleep(1000);
				_commands.Offline();
				break;
			case CommandId.SignatureResponse:
				LogCallback(c, parameters, tags, isDeviceBound);
				// Only the first key/value pair is used as the signature. With no pairs, the reply
				// still reports success with an empty signature.
				var tmplist = new List<KeyValuePair<string, string>>(_commands.GetSignature());
				formReply.response = "Success";
				formReply.responsecode = "0";
				formReply.description = "OK";
				formReply.ExitType = "";
				formReply.ExitCode = 0xff; //set to "255"
				if(tmplist.Count > 0)
					formReply.Signature = tmplist[0].Value;
				else
					formReply.Signature = "";
				ClientFormCallback.Invoke(formReply);
				
				//Give the device time to finish the remote command.
				Thread.Sleep(1000);
				break;
			}
		}
		
		/// <summary>
		/// Sends information back to Client via Logging Callback.
		/// </summary>
		/// <param name="c">The response command.</param>
		/// <param name="parameters">Associated parameters.</param>
		/// <param name="tags">The tags (unused).</param>
		/// <param name="isDeviceBound">If true, a message was sent to the device.</param>
		public void LogCallback(CommandId c, List<KeyValuePair<string, string>> parameters, List<Tag> tags, bool isDeviceBound)
		{
			// The lock object is static, so log lines from all FormProcess instances are written
			// one at a time and never interleave.
			lock (logSyncObj)
			{
				DateTime n = DateTime.Now;
				// Each line looks like "       <2020-01-02 03:04:05.678> ==> Name:  Key=Value". An
				// arrow of "==>" means sent to the device and "<==" means received from it.
				System.Text.StringBuilder sb = new System.Text.StringBuilder("       " + n.ToString("<yyyy-MM-dd HH:mm:ss.fff>") + (isDeviceBound ? " ==> " : " <== "));
				sb.Append(c.ToString() + ":");
				foreach (KeyValuePair<string, string> param in parameters)
					sb.Append(String.Format("  {0}={1}", param.Key, param.Value));
				_clientLogCallback.Invoke(sb.ToString());
			}
		}
	}
}
