/*
 * Drives a form on a payment-style device through a native command library: it initializes a form,
 * sets captions, visibility and text on its controls, shows it, adds list items and clears the
 * screen, reporting every outcome as a DeviceFormReply through ClientFormCallback and writing a
 * text trace through the log callback. Obbebex915 and ClientFormCallback must be set before Start,
 * which registers FormAgentEventHandler to receive device events. Most commands go through
 * ProcessCommand, which sends one command, waits for its response, and reads the command's
 * properties by reflection to judge success. When the first input is a signature, Start sends the
 * signature commands without waiting, and the signature data later arrives as S01/S02 events that
 * FormAgentEventHandler decodes into the shared _signatureData.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using NorlaZa;

namespace GalreRo
{
	internal class FormProcess
	{
		/// <summary>
		/// Static, so all FormProcess instances share it: only one waiting command can be in flight
		/// across the whole process.
		/// </summary>
		static object _lockProcessCommand = new object();
		/// <summary>
		/// Used only to build the signature capture box command.
		/// </summary>
		private string _deviceModel;

		/// <summary>
		/// Receives every trace line: sent and received hex, reply summaries and exception text.
		/// </summary>
		Action<string> _clientLogCallback;
		/// <summary>
		/// Set only by Start's signature path; FormAgentEventHandler feeds S01 and S02 events into
		/// this same instance, so those events rely on that path having run.
		/// </summary>
		GetSignatureData _signatureData;
		private Action<DeviceFormReplyBase> _clientFormCallback;

		/// <summary>
		/// Every reply, event and error is delivered here; it is invoked without a null check, so
		/// it must be assigned before any command is sent or event arrives.
		/// </summary>
		internal Action<DeviceFormReplyBase> ClientFormCallback
		{
			get { return _clientFormCallback; }
			set { _clientFormCallback = value; }
		}

		private FenviLin.SharedUnits _obbebex915;

		/// <summary>
		/// Holds the native connection: mbase sends waiting commands and carries the event handler,
		/// sph sends commands without waiting.
		/// </summary>
		internal FenviLin.SharedUnits Obbebex915
		{
			get { return _obbebex915; }
			set { _obbebex915 = value; }
		}


		/// <summary>
		/// The form reply callback is not a constructor argument; it is assigned later through
		/// ClientFormCallback.
		/// </summary>
		internal FormProcess(string deviceModel, Action<string> logCallback)
		{
			_clientLogCallback = logCallback;
			_deviceModel = deviceModel;
		}

		internal void Start(DeviceFormRequest req)
		{
			// The handler is registered before any command is sent, so events caused by these
			// commands reach this instance.
			Obbebex915.mbase._formAgentEventHandler = FormAgentEventHandler;

			// Only the first input decides the path; a request without inputs takes the
			// single-batch path.
			if (req.Inputs != null && req.Inputs.Length > 0 && req.Inputs[0].IsSignature)
			{
				try
				{
					//---------------------------------------
					// Initialize the Form
					//---------------------------------------
					InitForm initForm = new InitForm(req.FormName, false);
					// InitForm is sent and waited for on its own so the form exists before
					// UpdateInternal sets its controls and shows it.
					if (!ProcessCommand(initForm))
						return;


					//---------------------------------------
					// Set Form state
					//---------------------------------------
					if (!UpdateInternal(req))
						return;

					//---------------------------------------
					// Set signature parameters
					//---------------------------------------
					if (req.Inputs != null && req.Inputs.Length > 0 && req.Inputs[0].IsSignature)
					{
						// Command: Set Signature Parameters
						SetSigCapParams setSigCapParams = new SetSigCapParams(0, 0, '0', '0', 0, '5', '0', null);
						// The three signature commands use the no-wait send, so no response is
						// parsed here; the signature data comes back later as S01/S02 events.
						if (!ProcessCommandNoWait(setSigCapParams))
							return;


						// Command: Set Signature Capture Box Area
						SetSigCapBoxArea setSigCapBoxArea = new SetSigCapBoxArea(_deviceModel);
						if (!ProcessCommandNoWait(setSigCapBoxArea))
							return;

						// Command: Get Signature Data
						_signatureData = new GetSignatureData();
						if (!ProcessCommandNoWait(_signatureData))
							return;

						// Success is reported once all three commands were handed off, before any
						// signature data has been received.
						CommandSuccessMessage("GetSignatureData", "");
					}
				}
				catch (Exception ex)
				{
					// Failures already reported by the send methods just return; only thrown
					// exceptions reach here.
					CommandException(ex);
				}
			}
			else
				ProcessBatch(req);
		}

		/// <summary>
		/// Reports its outcome only through the callbacks; the boolean from UpdateInternal is
		/// dropped.
		/// </summary>
		internal void Update(DeviceFormRequest req)
		{
			UpdateInternal(req);
		}

		/// <summary>
		/// Sends each control update as its own waiting command and returns false at the first
		/// failure, leaving later controls unchanged; ShowForm is sent only if every update
		/// succeeded.
		/// </summary>
		private bool UpdateInternal(DeviceFormRequest req)
		{
			// A null Prompts, Buttons, CheckBoxes, RadioButtons or TextBoxes array throws in its
			// foreach, which the catch reports as an error and turns into false.
			try
			{
				//------------ Update Prompts ------------
				foreach (FormPrompt ctrl in req.Prompts)
				{
					SetPropValue setPropVal;

					// Clear first blanks the caption; if Text is also set, the next command
					// replaces it, so Clear only matters when Text is null.
					if (ctrl.Clear)
					{
						setPropVal = new SetPropValue(ctrl.Id, "CAPTION", "STRING", string.Empty);
						if (!ProcessCommand(setPropVal))
							return false;
					}

					if (ctrl.Text != null)
					{
						setPropVal = new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text);
						if (!ProcessCommand(setPropVal))
							return false;
					}

					// Visibility is always sent, even when neither Clear nor Text applies.
					setPropVal = new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0");
					if (!ProcessCommand(setPropVal))
						return false;
				}


				//------------ Update Buttons ------------
				foreach (FormButton ctrl in req.Buttons)
				{
					SetPropValue setPropVal;

					if (ctrl.Text != null)
					{
						setPropVal = new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text);
						if (!ProcessCommand(setPropVal))
							return false;
					}

					setPropVal = new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0");
					if (!ProcessCommand(setPropVal))
						return false;
				}


				//------------ Update CheckBoxes ------------
				foreach (FormCheckBox ctrl in req.CheckBoxes)
				{
					SetPropValue setPropVal;

					if (ctrl.Text != null)
					{
						setPropVal = new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text);
						if (!ProcessCommand(setPropVal))
							return false;
					}

					setPropVal = new SetPropValue(ctrl.Id, "SELECTED", "BOOL", ctrl.Visible ? "1" : "0");
					if (!ProcessCommand(setPropVal))
						return false;

					setPropVal = new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0");
					if (!ProcessCommand(setPropVal))
						return false;
				}


				//------------ Update RadioButtons ------------
				foreach (FormRadioButton ctrl in req.RadioButtons)
				{
					SetPropValue setPropVal;

					if (ctrl.Text != null)
					{
						setPropVal = new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text);
						if (!ProcessCommand(setPropVal))
							return false;
					}

					setPropVal = new SetPropValue(ctrl.Id, "SELECTED", "BOOL", ctrl.Visible ? "1" : "0");
					if (!ProcessCommand(setPropVal))
						return false;

					setPropVal = new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0");
					if (!ProcessCommand(setPropVal))
						return false;
				}


				//------------ Update TextBoxes ------------
				foreach (FormTextBox ctrl in req.TextBoxes)
				{
					SetPropValue setPropVal;

					// Text boxes use their own clear and append commands instead of setting
					// CAPTION, so with Clear and Text both set the box ends up holding exactly
					// Text.
					if (ctrl.Clear)
					{
						ClearTextboxText clearText = new ClearTextboxText(ctrl.Id);
						if (!ProcessCommand(clearText))
							return false;
					}

					if (ctrl.Text != null)
					{
						AddTextboxText addText = new AddTextboxText(ctrl.Id, ctrl.Text);
						if (!ProcessCommand(addText))
							return false;
					}

					setPropVal = new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0");
					if (!ProcessCommand(setPropVal))
						return false;
				}


				//------------ Show Form ------------
				ShowForm showForm = new ShowForm();
				// The form is shown only after all control properties are set, so it does not
				// appear half-updated.
				if (!ProcessCommand(showForm))
					return false;
			}
			catch (Exception ex)
			{
				// The exception is reported here, so callers only need to stop on false.
				CommandException(ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds the same command sequence as Start's InitForm plus UpdateInternal, but sends it
		/// as one CommandBatch in a single waiting round trip.
		/// </summary>
		private void ProcessBatch(DeviceFormRequest req)
		{
			// Order matters: InitForm first and ShowForm last, with each control's commands in the
			// same order as UpdateInternal.
			List<FormCommandBase> commandList = new List<FormCommandBase>();

			InitForm initForm;
			FormPrompt[] ctrlPrompts;
			FormButton[] ctrlButtons;
			FormCheckBox[] ctrlCheckBoxes;
			FormRadioButton[] ctrlRadioButtons;
			FormTextBox[] ctrlTextBoxes;
			CommandBatch cmdBatch;

			try
			{
				// Unlike the signature path, InitForm is not sent separately; it is just the first
				// entry of the batch.
				initForm = new InitForm(req.FormName, false);
				commandList.Add(initForm);

				ctrlPrompts = req.Prompts;
				foreach (FormPrompt ctrl in ctrlPrompts)
				{
					if (ctrl.Clear)
					{
						commandList.Add(new SetPropValue(ctrl.Id, "CAPTION", "STRING", string.Empty));
					}

					if (ctrl.Text != null)
					{
						commandList.Add(new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text));
					}

					commandList.Add(new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0"));
				}


				ctrlButtons = req.Buttons;
				foreach (FormButton ctrl in ctrlButtons)
				{
					if (ctrl.Text != null)
					{
						commandList.Add(new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text));
					}

					commandList.Add(new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0"));
				}


				ctrlCheckBoxes = req.CheckBoxes;
				foreach (FormCheckBox ctrl in ctrlCheckBoxes)
				{
					if (ctrl.Text != null)
					{
						commandList.Add(new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text));
					}

					commandList.Add(new SetPropValue(ctrl.Id, "SELECTED", "BOOL", ctrl.Visible ? "1" : "0"));
					commandList.Add(new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0"));
				}


				ctrlRadioButtons = req.RadioButtons;
				foreach (FormRadioButton ctrl in ctrlRadioButtons)
				{
					if (ctrl.Text != null)
					{
						commandList.Add(new SetPropValue(ctrl.Id, "CAPTION", "STRING", ctrl.Text));
					}

					commandList.Add(new SetPropValue(ctrl.Id, "SELECTED", "BOOL", ctrl.Visible ? "1" : "0"));
					commandList.Add(new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0"));
				}


				ctrlTextBoxes = req.TextBoxes;
				foreach (FormTextBox ctrl in ctrlTextBoxes)
				{
					if (ctrl.Clear)
					{
						commandList.Add(new ClearTextboxText(ctrl.Id));
					}

					if (ctrl.Text != null)
					{
						commandList.Add(new AddTextboxText(ctrl.Id, ctrl.Text));
					}
					commandList.Add(new SetPropValue(ctrl.Id, "VISIBLE", "BOOL", ctrl.Visible ? "1" : "0"));
				}

				commandList.Add(new ShowForm());

				// The batch's ReturnValue is a String[] with one entry per command, which
				// ProcessCommand checks item by item.
				cmdBatch = CommandBatch.GetInstance(commandList);

				// The result is not checked because ProcessCommand has already reported success or
				// failure through the callbacks.
				ProcessCommand(cmdBatch);
			}
			catch (Exception ex)
			{
				// Covers null control arrays as well as failures while building the batch.
				CommandException(ex);
			}
		}

		/// <summary>
		/// Each line item is added to the list control given by ControlId, keyed by its LineNumber
		/// as text, and the first failed add stops the rest and skips ShowForm.
		/// </summary>
		internal void LineItem(DeviceFormLineItemRequest formLineItemRequest)
		{
			try
			{
				foreach (FormLineItem lineItem in formLineItemRequest.LineItems)
				{
					AddListboxItem addListboxItem = new AddListboxItem(formLineItemRequest.ControlId, lineItem.LineNumber.ToString(), lineItem.Text, "1");
					if (!ProcessCommand(addListboxItem))
						return;
				}

				// The form is shown again after all items are added.
				ShowForm showForm = new ShowForm();
				if (!ProcessCommand(showForm))
					return;
			}
			catch (Exception ex)
			{
				CommandException(ex);
			}
		}

		/// <summary>
		/// Clears the device screen; the handler registered by Start stays in place.
		/// </summary>
		internal void End()
		{
			try
			{
				ClearScreen clearForm = new ClearScreen();
				if (!ProcessCommand(clearForm))
					return;
			}
			catch (Exception ex)
			{
				CommandException(ex);
			}
		}

		/// <summary>
		/// Sends through sph without waiting and without taking the command lock, so it can run
		/// while a waiting command is in flight; success means only that the send was accepted, and
		/// then no reply is raised.
		/// </summary>
		private bool ProcessCommandNoWait(FormCommandBase formCommand)
		{
			Type typeFormCommand = formCommand.GetType();
			string cmdName = typeFormCommand.Name;
			PropertyInfo propInfoCommandAsHexString = typeFormCommand.GetProperty("CommandAsHexString");
			PropertyInfo propInfoCommandAsString = typeFormCommand.GetProperty("CommandAsString");

			_clientLogCallback(">>>>>>>> Sending " + (string)propInfoCommandAsHexString.GetValue(formCommand));
			obbebex915DLLBase.obbebex915ErrorType sendResult = Obbebex915.sph.SendNoWait((string)propInfoCommandAsString.GetValue(formCommand), null);
			if (sendResult != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
			{
				CommandError(cmdName, sendResult);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true when the device accepted the command and its return value did not signal
		/// failure; every outcome is also reported through ClientFormCallback, and exceptions
		/// propagate to the caller's catch after the lock is released.
		/// </summary>
		private bool ProcessCommand(FormCommandBase formCommand)
		{
			bool lockTaken = false;
			try
			{
				Type typeFormCommand = formCommand.GetType();
				string cmdName = typeFormCommand.Name;

				// The lock is taken with TryEnter, so a second thread does not wait but fails at
				// once with an error reply; because Monitor is reentrant, a nested call on the
				// same thread would still get in.
				_clientLogCallback("======== ProcessCommand(" + cmdName + ")");

				//--------------------------------------------------
				// Make sure there is not another command in progress.
				//--------------------------------------------------
				Monitor.TryEnter(_lockProcessCommand, ref lockTaken);
				if (lockTaken)
				{
					// The command's wire text and its logged hex form are read by reflection, so
					// every command type must expose these two properties.
					PropertyInfo propInfoCommandAsHexString = typeFormCommand.GetProperty("CommandAsHexString");
					PropertyInfo propInfoCommandAsString = typeFormCommand.GetProperty("CommandAsString");

					PropertyInfo propInfoResponse = null;
					try
					{
						// GetProperty throws AmbiguousMatchException when a derived command hides
						// a base property of the same name; DeclaredOnly then picks the one
						// declared on the command's own type.
						propInfoResponse = typeFormCommand.GetProperty("Response");
					}
					catch (AmbiguousMatchException)
					{
						propInfoResponse = typeFormCommand.GetProperty("Response", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
					}

					PropertyInfo propInfoResponseCommandAsHexString = null;
					try
					{
						propInfoResponseCommandAsHexString = typeFormCommand.GetProperty("ResponseAsHexString");
					}
					catch (AmbiguousMatchException)
					{
						propInfoResponseCommandAsHexString = typeFormCommand.GetProperty("ResponseAsHexString", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
					}

					PropertyInfo propInfoReturnValue = null;
					try
					{
						propInfoReturnValue = typeFormCommand.GetProperty("ReturnValue");
					}
					catch (AmbiguousMatchException)
					{
						// Only reached when the plain lookup found more than one ReturnValue.
						propInfoReturnValue = typeFormCommand.GetProperty("ReturnValue", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);

						// Should DeclaredOnly still find nothing, a CommandBatch's ReturnValue
						// is looked up by its String[] return type.
						if (propInfoReturnValue == null && cmdName.Equals("CommandBatch"))
							propInfoReturnValue = typeFormCommand.GetProperty("ReturnValue", typeof(String[]));
					}


					_clientLogCallback(">>>>>>>> Sending " + (string)propInfoCommandAsHexString.GetValue(formCommand));
					byte[] responseData;
					// Blocks until the device answers or the library reports an error; a
					// non-SUCCESS result is reported with the enum's name.
					obbebex915DLLBase.obbebex915ErrorType sendResult = Obbebex915.mbase.SendAndWaitForData((string)propInfoCommandAsString.GetValue(formCommand), string.Empty, out responseData);
					if (sendResult != obbebex915DLLBase.obbebex915ErrorType.SUCCESS)
					{
						CommandError(cmdName, sendResult);
						return false;
					}
					else if (responseData != null)
					{
						// Storing the raw bytes in Response is what lets the command compute
						// ResponseAsHexString and ReturnValue on the next lines.
						propInfoResponse.SetValue(formCommand, responseData);
						_clientLogCallback("<<<<<<<< Received " + propInfoResponseCommandAsHexString.GetValue(formCommand));

						object objReturnValue = propInfoReturnValue.GetValue(formCommand);
						string retVal = null;
						bool isSuccess = true;
						// An array result comes from a batch: each item goes on its own
						// tab-indented line, and the command fails if any item ends in '0'.
						if (objReturnValue is String[])
						{
							foreach (string item in (String[])objReturnValue)
							{
								retVal = retVal + Environment.NewLine + "\t" + item;
								// Checks the last character of the text built so far, which is the
								// current item; for items {"1","0"} the text becomes "\n\t1\n\t0"
								// and the call fails, and an item such as "10" also counts as
								// failure.
								if (retVal[retVal.Length - 1].Equals('0'))
									isSuccess = false;
							}
						}
						else
						{
							// A single return value fails only when it is exactly "0".
							retVal = (string)objReturnValue;
							if (retVal.Equals("0"))
								isSuccess = false;
						}


						if (!isSuccess)
						{
							CommandFailMessage(cmdName, retVal);
							return false;
						}
						else
							CommandSuccessMessage(cmdName, retVal);
					}
					else
					{
						// A null response with SUCCESS is treated as success with no return value.
						CommandSuccessMessage(cmdName);
					}
					return true;
				}
				else
				{
					// Reported as an error reply (code "2"), not as a failed command.
					CommandError(cmdName, "There is a command in progress.");
					return false;
				}

			}
			finally
			{
				// The lock is released only if this call took it, so a call refused by TryEnter
				// does not release a lock held by another thread.
				if (lockTaken)
					Monitor.Exit(_lockProcessCommand);
			}
		}



		/// <summary>
		/// Response code "0" marks success; the command's return value, if any, is carried in
		/// ExitType.
		/// </summary>
		private void CommandSuccessMessage(string cmdName, string retVal = "")
		{
			DeviceFormReply dfr = new DeviceFormReply();
			dfr.responsecode = "0";
			dfr.response = "SUCCESS";
			dfr.description = "'" + cmdName + "'";
			dfr.ExitType = retVal;

			LogDFR(dfr);

			ClientFormCallback((DeviceFormReplyBase)dfr);
		}

		/// <summary>
		/// Code "1" means the device answered but its return value signaled failure.
		/// </summary>
		private void CommandFailMessage(string cmdName, string retVal)
		{
			DeviceFormReply dfr = new DeviceFormReply();
			dfr.responsecode = "1";
			dfr.response = "FAIL";
			dfr.description = "'" + cmdName + "'";
			dfr.ExitType = retVal;

			LogDFR(dfr);

			ClientFormCallback((DeviceFormReplyBase)dfr);
		}

		/// <summary>
		/// Turns the library's error enum into its name so both error overloads produce the same
		/// text reply.
		/// </summary>
		private void CommandError(string cmdName, obbebex915DLLBase.obbebex915ErrorType returnType)
		{
			CommandError(cmdName, Enum.GetName(typeof(obbebex915DLLBase.obbebex915ErrorType), returnType));
		}

		/// <summary>
		/// Code "2" marks transport or lock errors; ExitCode is set to 255, which LogDFR prints as
		/// "xFF".
		/// </summary>
		private void CommandError(string cmdName, string returnType)
		{
			DeviceFormReply dfr = new DeviceFormReply();

			dfr.responsecode = "2";
			dfr.response = "ERROR";
			dfr.description = "'" + cmdName + "' failed.";
			dfr.ExitType = returnType;
			dfr.ExitCode = 255;

			LogDFR(dfr);

			ClientFormCallback((DeviceFormReplyBase)dfr);
		}

		/// <summary>
		/// Builds one multi-line block per reply and sends it to the log callback; ButtonStates and
		/// InputStates are listed only when present.
		/// </summary>
		private void LogDFR(DeviceFormReply dfr)
		{
			string strDeviceFormReply = "---------------------------------------------------";
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "response    :  " + dfr.response;
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "responsecode:  " + dfr.responsecode;
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "description :  " + dfr.description;
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "ExitType    :  " + dfr.ExitType;
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "ExitCode    :  x" + dfr.ExitCode.ToString("X2");
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "ButtonStates:";
			if (dfr.ButtonStates != null)
			{
				foreach (FormButtonState item in dfr.ButtonStates)
				{
					strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "               Id=" + item.Id + "  Checked=" + item.Checked;
				}
			}
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "InputStates :";
			if (dfr.InputStates != null)
			{
				foreach (FormInputState item in dfr.InputStates)
				{
					strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "               Id=" + item.InputId + "  Text=" + item.Text;
				}
			}
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "Signature   :  " + dfr.Signature;
			strDeviceFormReply = strDeviceFormReply + Environment.NewLine + "---------------------------------------------------";
			_clientLogCallback(strDeviceFormReply);
		}

		/// <summary>
		/// Uses the base reply type, so no ExitType or ExitCode is set; the description carries the
		/// exception type, message and stack trace.
		/// </summary>
		private void CommandException(Exception ex)
		{
			string exceptionInfo = ex.GetType().Name + "\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;

			DeviceFormReplyBase dfr = new DeviceFormReplyBase();
			dfr.responsecode = "2";
			dfr.response = "ERROR";
			dfr.description = exceptionInfo;
			_clientLogCallback("<><><><> " + exceptionInfo);

			ClientFormCallback(dfr);
		}

		//-------------------------------
		// Form Event Handler
		//-------------------------------
		private void FormAgentEventHandler(byte[] eventData)
		{
			DeviceFormReplyBase devFormReply;
			DeviceFormReply dfr;

			//-------------------------------
			// Signature Data (S01)
			//-------------------------------
			if (Encoding.UTF8.GetString(eventData, 0, 3).Equals("S01"))
			{
				// Assigning Response makes _signatureData parse the header, filling TotalBytes,
				// BytesPerPacket and the other fields read below.
				_signatureData.Response = eventData;
				_clientLogCallback("<<<<<<< Received: " + _signatureData.ResponseAsHexString[0]);

				// A header with zero total bytes is reported as a cancelled signature with code
				// "1".
				if (_signatureData.TotalBytes == 0)
				{
					devFormReply = new DeviceFormReplyBase();
					devFormReply.responsecode = "1";
					devFormReply.response = "FAIL";
					devFormReply.description = "Signature Data  -  CANCELLED";
					ClientFormCallback(devFormReply);
				}
				else
				{
					// The header fields go back to the client as name/text pairs in InputStates.
					dfr = new DeviceFormReply();
					dfr.responsecode = "0";
					dfr.response = "SUCCESS";
					dfr.description = "S01 - Signature Data";
					dfr.InputStates = new[]
					{
						new FormInputState() {InputId = "Total Bytes", Text = _signatureData.TotalBytes.ToString()},
						new FormInputState() {InputId = "Bytes Per Packet", Text = _signatureData.BytesPerPacket.ToString()},
						new FormInputState() {InputId = "Signature Format", Text = _signatureData.SignatureFormat.ToString()},
						new FormInputState() {InputId = "Endianness", Text = _signatureData.Endianness.ToString()},
						new FormInputState() {InputId = "Resolution", Text = _signatureData.Resolution.ToString()}
					};
					ClientFormCallback(dfr);
				}
			}
			//-------------------------------
			// Signature Packet Data (S02)
			//-------------------------------
			else if (Encoding.UTF8.GetString(eventData, 0, 3).Equals("S02"))
			{
				// Each packet is fed into the same _signatureData, which keeps the packets it has
				// received; the hex log below shows only the newest one.
				_signatureData.Response = eventData;

				// Reading ReturnValue is done right after storing the packet, before More,
				// LastPacketSize and SignatureData are used.
				string strResults = _signatureData.ReturnValue;

				_clientLogCallback("<<<<<<< Received: " + _signatureData.ResponseAsHexString[_signatureData.ResponseAsHexString.Count - 1]);

				dfr = new DeviceFormReply();
				dfr.responsecode = "0";
				dfr.response = "SUCCESS";
				dfr.description = "S02 - Signature Packet";
				dfr.InputStates = new[]
				{
					new FormInputState() {InputId = "More", Text = _signatureData.More.ToString()},
					new FormInputState() {InputId = "Packet Size", Text = _signatureData.LastPacketSize.ToString()}
				};

				// 'N' in More marks the last packet; only then is the collected SignatureData
				// decoded as UTF-8 into Signature, while earlier packets report only More and the
				// packet size.
				if (_signatureData.More == 'N')
				{
					dfr.Signature = Encoding.UTF8.GetString(_signatureData.SignatureData);
				}

				ClientFormCallback(dfr);
			}
			//-------------------------------
			// All other events
			//-------------------------------
			else
			{
				// FormEvent parses the raw bytes into form name, control type, control ID and
				// control data.
				FormEvent formEvent = new FormEvent(eventData);
				_clientLogCallback("<<<<<<< Received: " + formEvent.EventAsHexString);

				dfr = new DeviceFormReply();
				dfr.responsecode = "0";
				dfr.response = "SUCCESS";
				dfr.description = formEvent.FormName;

				// Control type codes are compared as strings.
				if (formEvent.CtrlType.Equals("2") // Preset Button
					|| formEvent.CtrlType.Equals("6") // Checkbox
					|| formEvent.CtrlType.Equals("14")) // Radio button
				{
					// Button-like controls report their data as Checked; every other control type
					// reports it as input text.
					dfr.ButtonStates = new[] { new FormButtonState() { Id = formEvent.CtrlID, Checked = formEvent.CtrlData } };
				}
				else
				{
					dfr.InputStates = new[] { new FormInputState() { InputId = formEvent.CtrlID, Text = formEvent.CtrlData } };
				}

				ClientFormCallback(dfr);
			}


		}
	}
}
